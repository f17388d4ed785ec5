/*
 * Declares a timecode provider setter and a per-SSRC callback carrying a string map.
 */
using System.Collections.Generic;

namespace MediaStreamSrcBrivavanMulticast.Model
{
	public interface IRTCPEventNotify
	{

		void setTimecodeProvider(IRTPTimecodeProvider timecodeProvider);

		void onSDES(RTPTrack rtpTrack, long ssrc, IDictionary<string, string> data);
	}
}
