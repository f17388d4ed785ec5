/*
 * Keeps a timecode provider set from outside and implements onSDES with an empty body, so any SDES
 * data passed to it is ignored.
 */
using System.Collections.Generic;

namespace MediaStreamSrcBrivavanMulticast.Model
{
    public class RTCPEventHandlerGeneric : IRTCPEventNotify
    {
        private IRTPTimecodeProvider timecodeProvider = null;

        public RTCPEventHandlerGeneric()
        { 
        }

        public void setTimecodeProvider(IRTPTimecodeProvider timecodeProvider)
        {
            this.timecodeProvider = timecodeProvider;
        }

        public void onSDES(RTPTrack rtpTrack, long ssrc, IDictionary<string, string> dataList)
        {
         
        }        
    }
}
