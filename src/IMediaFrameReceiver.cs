/*
 * Declares callbacks that pass on one media frame or codec config as a byte range with its RTP
 * track.
 */
namespace MediaStreamSrcBrivavanMulticast.Model
{
	public interface IMediaFrameReceiver
	{
		void onMediaFrame(RTPTrack rtpTrack, int mediaType, int codec, int frameType, long timecode, byte[] buffer, int offset, int len);

		void onCodecConfig(RTPTrack rtpTrack, int mediaType, int codec, byte[] buffer, int offset, int len);

	}
}
