/*
 * Declares access to stream properties and get/set pairs for the published audio and video codec
 * ids.
 */
namespace MediaStreamSrcBrivavanMulticast.Model
{
	public interface IMediaStream
	{

		OBDERELProperties getProperties();

		int getPublishAudioCodecId();

		void setPublishAudioCodecId(int publishAudioCodecId);

		int getPublishVideoCodecId();

		void setPublishVideoCodecId(int publishVideoCodecId);

	}
}
