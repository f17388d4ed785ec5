/*
 * Holds a stream's property bag and its published audio and video codec IDs. Both IDs start at -1,
 * and MulticastReceiver's configIsReady treats -1 as a track that needs no codec config before
 * playback.
 */
using MediaStreamSrcBrivavanMulticast.Classes;

namespace MediaStreamSrcBrivavanMulticast.Model
{
    public class MediaStream : IMediaStream
    {
        private OBDERELProperties properties = new OBDERELProperties();
        private int publishAudioCodecId = -1;
        private int publishVideoCodecId = -1;

        public OBDERELProperties getProperties()
        {
            return properties;
        }
        
        public int getPublishAudioCodecId()
        {
            return publishAudioCodecId;
        }

        public void setPublishAudioCodecId(int publishAudioCodecId)
        {
            this.publishAudioCodecId = publishAudioCodecId;
        }

        public int getPublishVideoCodecId()
        {
            return publishVideoCodecId;
        }

        public void setPublishVideoCodecId(int publishVideoCodecId)
        {
            this.publishVideoCodecId = publishVideoCodecId;
        }
    }
}
