/*
 * Turns numeric FLV frame-type and codec identifiers into short readable labels, and holds shared
 * integer constants for chunk-header slots, frame types and timecode indexes. Every method is
 * static and stateless, mapping one int through a switch onto a string with a per-method fallback.
 */
using System;

namespace MediaStreamSrcBrivavanMulticast.Model
{
    public class FLVUtils
    {
    /// <summary>
    /// Chunk-header constants, declared here as plain ints for other code to share.
    /// </summary>
    public const int FLV_CHUNKHEADER_ITYPE = 0;
    public const int FLV_CHUNKHEADER_ISIZE = 1;
    public const int FLV_CHUNKHEADER_ITIMECODE = 2;
    public const int FLV_CHUNKHEADER_FIRSTBYTE = 3;
    public const int FLV_CHUNKHEADER_SECONDBYTE = 4;
    public const int FLV_CHUNKHEADER_HEADERSIZE = 11;
    public const int FLV_CHUNKHEADER_BUFFERSIZE = 13;
    public const int FLV_CHUNKHEADER_VALUESIZE = 5;

    /// <summary>
    /// Frame-type codes; frameTypeToString labels 1, 2 and 3 and lets 0 fall to its default.
    /// </summary>
    public const int FLV_UFRAME = 0;
    public const int FLV_KFRAME = 1;
    public const int FLV_DFRAME = 3;
    public const int FLV_PFRAME = 2;

        /// <summary>
        /// Timecode slot indexes 0, 1 and 2, one each for audio, video and data.
        /// </summary>
        public const int FLV_TCINDEXAUDIO = 0;

        public const int FLV_TCINDEXVIDEO = 1;

        public const int FLV_TCINDEXDATA = 2;
        /// <summary>
        /// Returns a one-letter label: 3 gives "B", 2 gives "P", 1 gives "I"; 0 and every other
        /// value keep the default "U".
        /// </summary>
        public static String frameTypeToString(int frameType)
        {
            String result = "U";
            switch (frameType)
            {
                case FLV_DFRAME:
                    result = "B";
                    break;
                case FLV_PFRAME:
                    result = "P";
                    break;
                case FLV_KFRAME:
                    result = "I";
                    break;
            }
            return result;
        }
        /// <summary>
        /// Codes without a case, such as 1, come back as "UNKNOWN[1]", so the raw number stays
        /// visible.
        /// </summary>
        public static String videoCodecToString(int codec)
        {
            String result = "UNKNOWN[" + codec + "]";
            switch (codec)
            {
                case 2: result = "SPARK"; break;
                case 3: result = "SCREEN"; break;
                case 4: result = "VP6"; break;
                case 5: result = "VP6A"; break;
                case 6: result = "SCREEN2"; break;
                case 7: result = "H264"; break;
                case 8: result = "VP8"; break;
                case 10: result = "MPEG4"; break;
                case 11: result = "MPEG2"; break;
                case 9: result = "H263"; break;
            }
            return result;
        }
        /// <summary>
        /// Unlike audioCodecToString, unmapped codes fall back to "mp4a" instead of an UNKNOWN
        /// label, so 12 and 10 both yield "mp4a"; codes 2 and 15 both give ".mp3".
        /// </summary>
        public static String audioCodecToMetaDataString(int codec)
        {
            String result = "mp4a";
            switch (codec)
            {
                case 0: result = "pcmbe"; break;
                case 1: result = "pcmswf"; break;
                case 2: result = ".mp3"; break;
                case 3: result = "pcmle"; break;
                case 4: result = "asao16"; break;
                case 5: result = "asao8"; break;
                case 6: result = "asao"; break;
                case 7: result = "g711a"; break;
                case 8: result = "g711u"; break;
                case 10: result = "mp4a"; break;
                case 11: result = "speex"; break;
                case 15: result = ".mp3"; break;
                case 9: result = "vorbis"; break;
            }
            return result;
        }

        /// <summary>
        /// Codes 2 and 15 get separate labels here, "MP3" and "MP3_8", while anything unmapped,
        /// such as 12, yields "UNKNOWN[12]".
        /// </summary>
        public static String audioCodecToString(int codec)
        {
            String result = "UNKNOWN[" + codec + "]";
            switch (codec)
            {
                case 0: result = "PCM_BE"; break;
                case 1: result = "PCM_SWF"; break;
                case 2: result = "MP3"; break;
                case 3: result = "PCM_LE"; break;
                case 4: result = "NELLYMOSER_16MONO"; break;
                case 5: result = "NELLYMOSER_8MONO"; break;
                case 6: result = "NELLYMOSER"; break;
                case 7: result = "G711_ALAW"; break;
                case 8: result = "G711_MULAW"; break;
                case 9: result = "VORBIS"; break;
                case 10: result = "AAC"; break;
                case 11: result = "SPEEX"; break;
                case 15: result = "MP3_8"; break;
            }
            return result;
        }
   
    
    }
}
