/*
 * Answers time-sync questions without any RTCP state: isTimeSyncReady always returns true, and
 * convertTimeSyncTimecode scales a timecode to milliseconds.
 */
namespace MediaStreamSrcBrivavanMulticast.Model
{
    public class RTCPHandler
    {
        private IRTPDePacketizer baseVal = null;
        private RTCPEventHandlerGeneric rtcpHandler = null;

        public RTCPHandler()
        { 
        }

        public bool isTimeSyncReady(RTPTrack rtpTrack, long timecode)
        {
            return true;
        }

        public long convertTimeSyncTimecode(long timecode, long timescale)
        {
            // Example: 180000 at timescale 90000 gives 2000. Multiplying before dividing keeps
            // precision, and a timescale of 0 throws DivideByZeroException.
            return (timecode * 1000 / timescale);
        }

        public void addEventListener(RTCPEventHandlerGeneric rtcpHandler)
        {
            this.rtcpHandler = rtcpHandler;
        }
    }
}
