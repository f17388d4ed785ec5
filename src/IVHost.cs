/*
 * Defines integer codec IDs for video and audio, and byte content-type codes for audio, video and
 * data packets. MulticastReceiver compares each frame's media type with CONTENTTYPE_AUDIO and
 * CONTENTTYPE_VIDEO to choose where the frame goes.
 */
namespace MediaStreamSrcBrivavanMulticast.Model
{
    public class IVHost
    {
        public const int CODEC_VIDEO_UNKNOWN = -1;
        public const int CODEC_VIDEO_SPARK = 2;
        public const int CODEC_VIDEO_SCREEN = 3;
        public const int CODEC_VIDEO_VP6 = 4;
        public const int CODEC_VIDEO_VP6A = 5;
        public const int CODEC_VIDEO_SCREEN2 = 6;
        public const int CODEC_VIDEO_H264 = 7;
        public const int CODEC_VIDEO_VP8 = 8;
        public const int CODEC_VIDEO_H263 = 9;
        public const int CODEC_VIDEO_MPEG4 = 10;
        public const int CODEC_VIDEO_MPEG2 = 11;
        
        /// <summary>
        /// -1 marks an unknown codec. MediaStream starts its publish codec IDs at the same -1, and
        /// MulticastReceiver reads that value as a track that needs no config.
        /// </summary>
        public const int CODEC_AUDIO_UNKNOWN = -1;
        public const int CODEC_AUDIO_PCM_BE = 0x00;
        public const int CODEC_AUDIO_PCM_SWF = 0x01;
        public const int CODEC_AUDIO_MP3 = 0x02;
        public const int CODEC_AUDIO_PCM_LE = 0x03;
        public const int CODEC_AUDIO_NELLYMOSER_16MONO = 0x04;
        public const int CODEC_AUDIO_NELLYMOSER_8MONO = 0x05;
        public const int CODEC_AUDIO_NELLYMOSER = 0x06;
        public const int CODEC_AUDIO_G711_ALAW = 0x07;
        public const int CODEC_AUDIO_G711_MULAW = 0x08;
        public const int CODEC_AUDIO_RESERVED = 0x09;
        /// <summary>
        /// VORBIS and RESERVED share 0x09, so the value 9 alone cannot tell them apart.
        /// </summary>
        public const int CODEC_AUDIO_VORBIS = 0x09;
        public const int CODEC_AUDIO_AAC = 0x0a;
        public const int CODEC_AUDIO_SPEEX = 0x0b;
        public const int CODEC_AUDIO_MP3_8 = 0x0F;
        
        public const byte CONTENTTYPE_AUDIO = 8;
        public const byte CONTENTTYPE_VIDEO = 9;
        public const byte CONTENTTYPE_DATA = 18;
        /// <summary>
        /// DATA and DATA0 are the same code, 18.
        /// </summary>
        public const byte CONTENTTYPE_DATA0 = 18;
        public const byte CONTENTTYPE_DATA3 = 15;
    }
}
