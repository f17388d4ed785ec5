/*
 * Describes one received stream: its MediaStream with the published codec IDs, the MPEG-TS program
 * ID, audio and video PIDs and audio language, its tracks keyed by track ID, and the frame
 * receiver set for it. MulticastReceiver adds a single track, registers itself as receiver, and
 * reads the stream's codec IDs to decide when playback may begin.
 */
using System;
using System.Collections.Generic;
using MediaStreamSrcBrivavanMulticast.Model;

namespace MediaStreamSrcBrivavanMulticast.Model
{
    public class RTPStream
    {
        private MediaStream stream = new MediaStream();       
        private String mpegtsAudioLanguage = null;
        /// <summary>
        /// Each PID and the program ID stay at -1 until their setter runs.
        /// </summary>
        private int mpegtsAudioPID = -1;
        private int mpegtsVideoPID = -1;
        private int mpegtsProgramID = -1;
        private IDictionary<string, RTPTrack> tracks = new BrivavanDictionary<string, RTPTrack>();
        private Object myLock = new Object();
        private IMediaFrameReceiver frameReceiver = null;        

        public void setFrameReceiver(IMediaFrameReceiver frameReceiver)
        {
            this.frameReceiver = frameReceiver;
        }

        public IMediaFrameReceiver getFrameReceiver()
        {
            return this.frameReceiver;
        }

        /// <summary>
        /// The body is empty, so calling this changes nothing.
        /// </summary>
        public void resetSentMetadataFlag()
        {
            
        }

        public IMediaStream getStream()
        {
            return stream;
        }

        /// <summary>
        /// Gives null if the name was never added, as BrivavanDictionary answers a missing key
        /// with the default.
        /// </summary>
        public RTPTrack getTrack(string trackName)
        {
            lock (this)
            {                
                return tracks[trackName];                
            }
        }

        public void addTrackInternal(RTPTrack rtpTrack)
        {
            lock (this)
            {
                // Tracks are keyed by getTrackId, so getTrack must be given that ID. Track access
                // locks on this instance itself.
                tracks.Add(rtpTrack.getTrackId(), rtpTrack);                
            }
        }

        public int getMPEGTSAudioPID()
        {
            return mpegtsAudioPID;
        }

        public void setMPEGTSAudioPID(int mpegtsAudioPID)
        {
            this.mpegtsAudioPID = mpegtsAudioPID;
        }

        public int getMPEGTSVideoPID()
        {
            return mpegtsVideoPID;
        }

        public void setMPEGTSVideoPID(int mpegtsVideoPID)
        {
            this.mpegtsVideoPID = mpegtsVideoPID;
        }
      
        public int getMPEGTSProgramID()
        {
            return mpegtsProgramID;
        }

        public void setMPEGTSProgramID(int mpegtsProgramID)
        {
            this.mpegtsProgramID = mpegtsProgramID;
        }

        public String getMPEGTSAudioLanguage()
        {
            return mpegtsAudioLanguage;
        }

        public void settMPEGTSAudioLanguage(String mpegtsAudioLanguage)
        {
            this.mpegtsAudioLanguage = mpegtsAudioLanguage;
        }
    }
}
