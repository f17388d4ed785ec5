/*
 * Declares one call giving an adjusted timecode for an RTP track.
 */
namespace MediaStreamSrcBrivavanMulticast.Model
{
	public interface IRTPTimecodeProvider
	{

		long getAdjTimecode(RTPTrack rtpTrack);

	}
}
