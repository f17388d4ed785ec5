/*
 * Turns MPEG transport-stream input, raw or carried in RTP, into timed audio and video packets on
 * internal tracks. handleRTPPacket strips a detected RTP header and passes 188-byte packets to
 * handleRTPPacketInner, which routes each packet by PID. PAT entries fill programMapPID, PMT
 * sections reach parsePMT, which picks audioPID and videoPID and creates the tracks, SCTE-35
 * sections are walked and dropped, and elementary-stream packets feed PES buffering. Each medium
 * keeps one open unit: a PES start flushes the previous unit and opens the next, addTo*Buffer
 * appends payload, and flush*Buffer writes codec config ahead of frames with millisecond
 * timecodes.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Windows; 
using System.Collections.Generic;
namespace MediaStreamSrcBrivavanMulticast.Model {
	
	/**
	 * This implementation assumes in order delivery of packets from the network.
	 */
	public class RTPDePacketizerMPEGTS : RTPDePacketizerVideoBase, IRTPDePacketizer, IRTPTimecodeProvider {
        // RTPDePacketizerMPEGTS
        public const int RTPHEADERSIZE = 12;
        public const int UDPOVERHEAD = 28;
       
		//
		// Public
		//

		public const string MPEGTSTRACKNAME_VIDEO = "mpegts-video";
		public const string MPEGTSTRACKNAME_AUDIO = "mpegts-audio";
		public const string MPEGTSTRACKNAME_TRANSPORT = "mpegts-transport";

		/** sync byte=0x47 */
		public const int TS_PACKETLEN = 188;
		public const int TS_RTPHEADER = 12;
		/// <summary>
		/// Every 188-byte transport packet begins with this byte. handleRTPPacket treats a first
		/// byte other than this as a sign of an RTP header in front, and handleRTPPacketInner logs
		/// and steps over any packet that lacks it.
		/// </summary>
		public const int TS_SYNCBYTE = 0x47;
		public const int TS_CONTINUITYOFFSET = 3;

		/// <summary>
		/// Of these splice command types, the SCTE-35 branch of handleRTPPacketInner walks only
		/// splice insert. Any other type is logged as unsupported and its descriptor loop is not
		/// read.
		/// </summary>
		public const int SPLICECOMMANDTYPE_SPLICENULL = 0x00;
		public const int SPLICECOMMANDTYPE_SPLICESCHEDULE = 0x04;
		public const int SPLICECOMMANDTYPE_SPLICEINSERT = 0x05;
		public const int SPLICECOMMANDTYPE_TIMESIGNAL = 0x06;
		public const int SPLICECOMMANDTYPE_BANDWIDTHRESERVATION = 0x07;
		public const int SPLICECOMMANDTYPE_PRIVATECOMMAND = 0xFF;

		/// <summary>
		/// PMT stream_type values. The two tables below map them to codec ids, so a type missing
		/// from both tables is handled by parsePMT as neither audio nor video, and the two AAC and
		/// two MP3 values each collapse to one codec.
		/// </summary>
		public const int STREAMTYPE_VIDEO_H264 = 0x1b;
		public const int STREAMTYPE_VIDEO_MPEG2 = 0x02;
		public const int STREAMTYPE_VIDEO_MPEG4 = 0x10;
		public const int STREAMTYPE_AUDIO_AAC_1 = 0x0f;
		public const int STREAMTYPE_AUDIO_AAC_2 = 0x11;
		public const int STREAMTYPE_AUDIO_MP3_1 = 0x03;
		public const int STREAMTYPE_AUDIO_MP3_2 = 0x04;

        /// <summary>
        /// Streamtype to video codec mappings
        /// </summary>
        public static int[,] STREAMTYPES_VIDEO = { {STREAMTYPE_VIDEO_H264, IVHost.CODEC_VIDEO_H264}, 
                {STREAMTYPE_VIDEO_MPEG2, IVHost.CODEC_VIDEO_MPEG2}, {STREAMTYPE_VIDEO_MPEG4, IVHost.CODEC_VIDEO_MPEG4} };
        /// <summary>
        /// Streamtype to audio codec mappings
        /// </summary>
        public static int[,] STREAMTYPES_AUDIO = { {STREAMTYPE_AUDIO_AAC_1, IVHost.CODEC_AUDIO_AAC}, {STREAMTYPE_AUDIO_AAC_2, IVHost.CODEC_AUDIO_AAC}, {  STREAMTYPE_AUDIO_MP3_1, IVHost.CODEC_AUDIO_MP3 }, {  STREAMTYPE_AUDIO_MP3_2, IVHost.CODEC_AUDIO_MP3 } };

        // Adding for DEBUGGING!!!!
        public static long debugTSOffset = 0;
		/// <summary>
		/// The offset is static, so it shifts every PTS and DTS parsed afterwards by every
		/// instance. It is added in 90 kHz ticks, the unit of PES timestamps.
		/// </summary>
		public static void setDebugTSOffset(long debugTSOffset) {
			RTPDePacketizerMPEGTS.debugTSOffset = debugTSOffset;
		}

		//
		// Private - member variables
		//
	
		private int waitForDropped = 0;

		private bool debugDetails = false;
		private bool debugPackets = false;
		
		private RTPSequence seq = new RTPSequence();
		/// <summary>
		/// Registered with rtcpHandler in startup, with this instance set as its timecode provider.
		/// </summary>
		private RTCPEventHandlerGeneric rtcpEventHandler = new RTCPEventHandlerGeneric();

		/// <summary>
		/// A value of -1 means no timecode is known, and getAdjTimecode returns -1 while it holds
		/// that value.
		/// </summary>
		private long lastTimecode = -1;
		private long lastSeq = -1;
		private bool waitForEnd = true;

		/// <summary>
		/// Set from the PAT entry whose program number is 0. Packets on this PID are recognised by
		/// handleRTPPacketInner but not parsed.
		/// </summary>
		private int networkPID = -1;
		/// <summary>
		/// PIDs named by every other PAT entry. A packet whose PID is in this set is parsed as PMT
		/// data. The shown code only adds to this set.
		/// </summary>
		private ISet<int> programMapPID = new HashSet<int>();

		/// <summary>
		/// Both stay -1 until parsePMT selects a stream. Once set, packets on these PIDs go to PES
		/// handling in handleRTPPacketInner.
		/// </summary>
		private int videoPID = -1;
		private int audioPID = -1;

		/// <summary>
		/// Copied from the stream in startup. A negative value, or a null language, means no
		/// filter, and parsePMT then takes the first stream of each kind in a PMT.
		/// </summary>
		private int videoPIDFilter = -1;
		private int audioPIDFilter = -1;
		private int programIDFilter = -1;
		private string audioLanguageFilter = null;

		/// <summary>
		/// A video PES start opens a new unit only when its PTS differs from the PTS that opened
		/// the current unit, or when the extension count has passed its maximum. PES packets that
		/// share a PTS are joined into one frame.
		/// </summary>
		private long lastVideoStartPTS = -1;
		private long thisVideoStartPTS = -1;

		//
		// Audio
		//
		private int audioCodec = -1;
		/// <summary>
		/// PES payload length of the open audio unit, or -1 when no unit is open. addToAudioBuffer
		/// drops data while it is negative, and the unit flushes when audioBufferPos reaches it
		/// exactly.
		/// </summary>
		private int audioBufferSize = -1;
		/// <summary>
		/// For AAC, stays true until the audio track has codec config. Aligned output is held back
		/// until then.
		/// </summary>
		private bool audioFirstPacket = true;
        
        /// <summary>
        /// Allocated only when audio must be reassembled, either because frames are unaligned or
        /// because one PES holds several ADTS frames. Its size is the PES payload plus any leftover
        /// carried over from the last unit.
        /// </summary>
        private byte[] audioBuffer = null;
		private int audioBufferPos = 0;
		/// <summary>
		/// ADTS header bytes still to strip from the front of a single-frame aligned unit: 7, or 9
		/// when the header carries a CRC. The count can span several chunks.
		/// </summary>
		private int audioBytesToSkip = 0;
		/// <summary>
		/// Start time of the open audio unit in 90 kHz ticks, taken from DTS, or from PTS when
		/// there is no DTS.
		/// </summary>
		private RolloverLong audioTC = new RolloverLong(33);
		private RTPTrack audioRTPtrack = null;
		private RTPPacket audioWorkingPacket = new RTPPacket();
		/// <summary>
		/// Rate and channel indices from the last ADTS header that produced codec config. They are
		/// -1 until the first header, so the first frame signals config, and a later frame with
		/// different values signals it again.
		/// </summary>
		private int audioCodecStreamRate = -1;
		private int audioCodecChannels = -1;
		/// <summary>
		/// Set whenever new AAC codec config is stored on the audio track. flushAudioBuffer writes
		/// the config ahead of the next frame and then clears the flag.
		/// </summary>
		private bool audioSendCodeConfig = false;
		/// <summary>
		/// When false, ADTS frames may start anywhere in the PES payload. Audio is then copied into
		/// audioBuffer and scanned for headers in flushAudioBuffer.
		/// </summary>
		private bool audioIsAligned = true;
		/// <summary>
		/// Decided from the first ADTS frame of each unit. A value of 1 means the PES length is
		/// larger than that frame, and it makes addToAudioBuffer copy into audioBuffer instead of
		/// collecting fragments.
		/// </summary>
		private int audioIsMultiplePerPacket = 0; // 0, 1:true, -1:false
		/// <summary>
		/// Tail of an unaligned unit that did not form a confirmed frame. It is copied to the front
		/// of the next unit's audioBuffer so that a frame split across PES packets is rejoined.
		/// </summary>
		private byte[] audioBufferLeftover = null;

		//
		// Video
		//
		private bool videoIsAligned = true;
		/// <summary>
		/// Counts PES starts joined to the open video unit because they share its PTS. Once the
		/// count exceeds videoExtensionCountMax (default 30, property
		/// mpegtsVideoExtensionCountMax), the next PES start opens a new unit even when the PTS is
		/// the same.
		/// </summary>
		private int videoExtensionCount = 0;
		private int videoExtensionCountMax = 30;
		/// <summary>
		/// False until the first video unit starts, so nothing is flushed or extended before then.
		/// </summary>
		private bool startedVideoBuffer = false;
		/// <summary>
		/// Unaligned video only. It holds the payload of a unit-opening PES start packet and of the
		/// packet after it, at most 2 × 184 bytes in a 1024-byte array, so that a start code can be
		/// found across both before the unit begins.
		/// </summary>
		private byte[] videoAlignWaiting = null;
		private int videoAlignWaitingLen = 0;
		private int videoAlignWaitingCount = 0;
		/// <summary>
		/// PTS and DTS saved from the PES start that filled videoAlignWaiting. They are used when
		/// the delayed unit is finally started.
		/// </summary>
		private long videoAlignpesPTS;
		private long videoAlignpesDTS;
		private int videoAlignpesPacketLen;

		//
		// Continuity counter measurement to decide bad units
		//
		private int audioNextContinuityCounter = -1;
		/// <summary>
		/// The expected next counter is -1 until a unit's first packet. Any mismatch clears the
		/// matching Good flag for the rest of the unit, and both values are reset in the flush
		/// methods.
		/// </summary>
		private bool audioContinuityCounterGood = true;
		private int videoNextContinuityCounter = -1;
		private bool videoContinuityCounterGood = true;

		/// <summary>
		/// Largest ADTS frame seen while scanning unaligned audio. A leftover longer than three
		/// times this value is discarded rather than carried over.
		/// </summary>
		private int audioBufferMaxSize = -1;
		private int videoBufferMaxSize = -1;
		/// <summary>
		/// When set, a video unit with any continuity gap is dropped at flush instead of being
		/// written.
		/// </summary>
		private bool dropIncompleteVideoFrames = false;
		private bool logIncompleteVideoFrames = true;
		private bool reportedMPEGTSoverRTP = false;

		private int videoCodec = -1;
		/// <summary>
		/// Expected video payload, summed from the PES lengths of the start and any joined PES. A
		/// PES length field of 0 gives 0 here, which makes flushVideoBuffer skip its size check.
		/// </summary>
		private int videoBufferSize = -1;
		private int videoBufferPos = 0;
		private bool videoFirstPacket = true;
		private RolloverLong videoTC = new RolloverLong(33);
		/// <summary>
		/// PTS and DTS of the open video unit. Only when both flags are set does flushVideoBuffer
		/// use DTS as the timecode and PTS minus DTS as the offset.
		/// </summary>
		private RolloverLong videoPTS = new RolloverLong(33);
		private RolloverLong videoDTS = new RolloverLong(33);
		/// <summary>
		/// PIDs and program numbers already logged as imported or ignored, so that repeated PMTs do
		/// not log them again.
		/// </summary>
		private ISet<int> pids = new HashSet<int>();
		private ISet<int> programids = new HashSet<int>();
		private RTPTrack videoRTPtrack = null;
		private RTPPacket videoWorkingPacket = new RTPPacket();
		private bool isVideoPTS = false;
		private bool isVideoDTS = false;
		private int videoStartCodes = 0;

		private RTPPacketFragment videoNALSizeFragment = null;
		private int videoNALSize = 0;
		private bool videoInNALUnit = false;

		private PendingFragment videoPendingFragment = new PendingFragment();
		private IList<TempChunk> videoTempChunks = new List<TempChunk>();
		private int videoTempChunkLen = 0;

		private int lastContinuity = -1;

		/// <summary>
		/// Buffer, base offset and relative position of the transport packet currently being
		/// parsed.
		/// </summary>
		private int lastSyncPtr = -1;
		private byte[] lastSyncBuffer = null;
		private int lastSyncOffset = 0;

		private long debugLastVideoTC = -1;
		private long debugLastAudioTC = -1;
		/// <summary>
		/// For H.264, each written video packet is held back by one frame, so that its timecode can
		/// be pulled earlier when the next frame's timecode falls below it.
		/// </summary>
		private bool adjustBFrameTimecodes = false;
		private long lastAdjustBFrameTimecode = -1;
		private RTPPacket videoAdjustBFramePacket = null;

		/// <summary>
		/// Off by default. When enabled, parsePMT records the first stream of type 0x86 as
		/// scte35PID, and sections on that PID are parsed.
		/// </summary>
		private bool scte35ProcessingEnable = false;
		private RolloverLong scte35TC = new RolloverLong(33);
		private int scte35BufferSize = -1;
		private int scte35BufferPos = 0;
		private int scte35PID = -1;
		private byte[] scte35Buffer = null;

		private byte[] mp3HeaderBuffer = null;

		/// <summary>
		/// Limits warnings from the per-packet paths: a message is logged only when doLog returns
		/// true.
		/// </summary>
		private OBDERELLoggingThrottle logThrottle = new OBDERELLoggingThrottle();
		
		//
		// PMT per channel
		//
		private IDictionary<int, PMTHolder> pmtDatas = new BrivavanDictionary<int, PMTHolder>();
        
        //
        // PAT
        //
        private PATHolder patHolder = null;

		// Caller donates data buffers not deep copies!

		public RTPDePacketizerMPEGTS() {
		}

		private void dumpLastSyncBlock() {
		}
		
		/// <summary>
		/// Configures the working packets and reads settings from properties after base init has
		/// run. The settings read here change how later packets are buffered and written.
		/// </summary>
		public void init(RTPContext rtpContext, RTPDePacketizerItem rtpDePacketizerItem)
		{
			base.init(rtpContext, rtpDePacketizerItem);
			
			if (debugLog) {
                OBDERELLoggerFactory.getLogger(null).debug("RTPDePacketizerMPEGTS.init");
			}
			
			// The working packets start as AAC and H.264. parsePMT replaces the codec when a PMT
			// names the actual streams.
			audioWorkingPacket.setType(RTPPacket.TYPE_AUDIO);
			audioWorkingPacket.setCodec(IVHost.CODEC_AUDIO_AAC);
			audioWorkingPacket.setFrameType(STREAMTYPE_AUDIO_AAC_1);
			audioWorkingPacket.setDebugLog(debugLog);
			
			videoWorkingPacket.setType(RTPPacket.TYPE_VIDEO);
			videoWorkingPacket.setCodec(IVHost.CODEC_VIDEO_H264);
			videoWorkingPacket.setDebugLog(debugLog);

			// Not-aligned happens on some encoders.  Need to buffer partial
			// TS packets and if the first one is not a sync buffer, must buffer
			// another and try again.  No big deal, just a little more memory,
			// code, and processing.
			//
			audioIsAligned = properties.getPropertyBoolean("audioIsAligned", audioIsAligned);
			// Each setting is read under two names. The second read takes the first result as its
			// default, so the mpegts-prefixed name wins when both are set.
			audioIsAligned = properties.getPropertyBoolean("mpegtsAudioIsAligned", audioIsAligned);
			videoIsAligned = properties.getPropertyBoolean("videoIsAligned", videoIsAligned);
			videoIsAligned = properties.getPropertyBoolean("mpegtsVideoIsAligned", videoIsAligned);
			adjustBFrameTimecodes = properties.getPropertyBoolean("adjustBFrameTimecodes", adjustBFrameTimecodes);
			adjustBFrameTimecodes = properties.getPropertyBoolean("mpegtsAdjustBFrameTimecodes", adjustBFrameTimecodes);
			scte35ProcessingEnable = properties.getPropertyBoolean("scte35ProcessingEnable", scte35ProcessingEnable);
			dropIncompleteVideoFrames = properties.getPropertyBoolean("dropIncompleteMPEGTSVideoFrames", dropIncompleteVideoFrames);
			logIncompleteVideoFrames = properties.getPropertyBoolean("logIncompleteMPEGTSVideoFrames", logIncompleteVideoFrames);
			videoExtensionCountMax = properties.getPropertyInt("mpegtsVideoExtensionCountMax", videoExtensionCountMax);

			if (!audioIsAligned) {
                OBDERELLoggerFactory.getLogger(null).info("RTPDePacketizerMPEGTS.init: audioIsAligned: " + audioIsAligned);
			}
			
			if (!videoIsAligned) {
                OBDERELLoggerFactory.getLogger(null).info("RTPDePacketizerMPEGTS.init: videoIsAligned: " + videoIsAligned);
			}
			
			if (adjustBFrameTimecodes) {
                OBDERELLoggerFactory.getLogger(null).info("RTPDePacketizerMPEGTS.init: adjustBFrameTimecodes: " + adjustBFrameTimecodes);
			}

			if (dropIncompleteVideoFrames) {
                OBDERELLoggerFactory.getLogger(null).info("RTPDePacketizerMPEGTS.init: Drop incomplete video frames");
			}
			
			if (logIncompleteVideoFrames) {
                OBDERELLoggerFactory.getLogger(null).info("RTPDePacketizerMPEGTS.init: Log incomplete video frames");
			}
		}

		/// <summary>
		/// Linear scan of STREAMTYPES_AUDIO that returns -1 for an unlisted type. For example, 0x1b
		/// gives -1 here but H.264 from the video table, which is how parsePMT tells audio from
		/// video.
		/// </summary>
		protected int streamTypeToAudioCodec(int streamType) {

			for (int i=0; i<STREAMTYPES_AUDIO.GetLength(0); i++) {
				if (streamType==STREAMTYPES_AUDIO[i,0]) {
					return STREAMTYPES_AUDIO[i,1];
				}
			}
			return -1;
		}
		
		protected int streamTypeToVideoCodec(int streamType) {

			for (int i=0; i<STREAMTYPES_VIDEO.GetLength(0); i++) {
				if (streamType==STREAMTYPES_VIDEO[i,0]) {
					return STREAMTYPES_VIDEO[i,1];
				}
			}
			return -1;
		}

		//
		// Inherited
		//
		
		public bool canHandle(RTPTrack track)
		{
		    return true;
		}

		/// <summary>
		/// Returns -1 until lastTimecode is set and the RTCP handler reports time sync ready for
		/// this track. After that it converts through the handler using the track's timescale.
		/// </summary>
		public long getAdjTimecode(RTPTrack rtpTrack)
		{
		    if (lastTimecode != -1 && rtcpHandler.isTimeSyncReady(rtpTrack, lastTimecode)) {
                return rtcpHandler.convertTimeSyncTimecode(lastTimecode, rtpTrack.getTimescale());
            }
            return -1;
		}
		
        public void handleRTCPPacket(SocketAddress socketAddr, RTPTrack rtpTrack, byte[] bytes, int offset, int len)
		{
		}

		public void shutdown(RTPTrack rtpTrack)
		{
		}

		/// <summary>
		/// Also copies the stream's PID, program and language filters. parsePMT reads them when it
		/// chooses tracks, so a PMT parsed before this call sees the defaults and takes the first
		/// streams it finds.
		/// </summary>
		public void startup(RTPTrack rtpTrack)
		{
			waitForEnd = rtpTrack.isWaitForFirstEnd();
        
	        // Start RTCP handling
			rtcpEventHandler.setTimecodeProvider(this);
	        rtcpHandler.addEventListener(rtcpEventHandler);
	        
	        //
	        // AppInstance Event Handler Generic for RTCP
	        //
	        setupAppInstanceRTCPEventHandler(this, rtcpHandler, rtpTrack);

			RTPStream stream = rtpTrack.getRTPStream();
			audioPIDFilter = stream.getMPEGTSAudioPID();
			videoPIDFilter = stream.getMPEGTSVideoPID();
			programIDFilter = stream.getMPEGTSProgramID();
			audioLanguageFilter = stream.getMPEGTSAudioLanguage();
		}

		/// <summary>
		/// Reads one descriptor: tag, length, a two-byte system id, then an optional 13-bit PID,
		/// then copies any remaining bytes. With length 6 it reads systemId, the PID and 2 data
		/// bytes, and totalLen is 8. With length 2 only systemId is read and totalLen is 4.
		/// </summary>
		private H222Descriptor getDescriptor(byte[] bytes, int offset) {

			H222Descriptor desc = new H222Descriptor();

			int cx = 0;
			int startoffset = 0;

			desc.descriptorTag = bytes[offset + startoffset + cx] & 0xff;
			cx++;
			desc.descriptorLen = bytes[offset + startoffset + cx] & 0xff;
			cx++;
			int n = 0;

			desc.systemId = BufferUtils.byteArrayToInt(bytes, offset + startoffset + cx, 2);
			cx += 2;
			n += 2;

			if (n < desc.descriptorLen) {

				desc.pid = BufferUtils.byteArrayToInt(bytes, offset + startoffset + cx, 2);
				desc.pid = desc.pid & 0x1FFF;
				cx += 2;
				n += 2;

				// Skip remaining.
				if (n < desc.descriptorLen) {
					int rem = desc.descriptorLen - 4;
					desc.data = new byte[rem];
					try {
					System.Array.Copy(bytes, offset + startoffset + cx, desc.data, 0, rem); } catch (Exception e) { }
					cx += rem;
				}
			}

			desc.totalLen = cx;
			
			return desc;
		}

		/// <summary>
		/// Walks 4-byte entries, each a 16-bit program number followed by a 13-bit PID. Program 0
		/// names the network PID and every other entry adds to programMapPID. For example, bytes 00
		/// 01 E1 00 give program 1 with PID 0x100.
		/// </summary>
		public void parsePAT(RTPTrack rtpTrack, byte[] bytes, int offset, int len) {
			try {
				int cx = 0;

				// len / 4 truncates, so a trailing partial entry is ignored. Callers pass
				// section_length minus 9: that removes the 5 header bytes after the length field
				// and the 4-byte CRC, leaving only the entries.
				for (int n=0; n<len / 4; n++) {

					int programNumber = BufferUtils.byteArrayToInt(bytes, offset + cx, 2);
					cx += 2;
					
					int pid = BufferUtils.byteArrayToInt(bytes, offset + cx, 2);
					pid = pid & 0x1FFF;
					cx += 2;

					if ((programNumber == 0)) {
						networkPID = pid;
					} else {
						programMapPID.Add(pid);
					}
				}
			}
            catch (System.Exception e)
            {
                OBDERELLoggerFactory.getLogger(null).error("RTPDePacketizerMPEGTS.parsePAT: " + e.ToString());
			}
		}

        /// <summary>
        /// Walks the PMT's elementary-stream entries: a type byte, a 13-bit PID, a 10-bit info
        /// length, then descriptors. For a program that passes the filter, it picks the audio and
        /// video PIDs and creates their internal tracks on the first import. Any exception is
        /// logged and ends the walk.
        /// </summary>
        public void parsePMT(RTPTrack rtpTrack, int programNumber, byte[] bytes, int offset, int len) {
            try {
                
                int cx = 0;
                int prevAudioPID = -1;
                int prevVideoPID = -1;
                do {
                    
                    // Each entry needs 5 fixed bytes (type, PID, info length), so fewer than 5
                    // remaining ends the walk.
                    if (cx + 5 > len) {
                        break;
                    }

                    int streamType = bytes[offset + cx] & 0xff;
                    cx++;
                    
                    int elementaryPID = BufferUtils.byteArrayToInt(bytes, offset + cx, 2);
                    elementaryPID = elementaryPID & 0x1FFF;
                    cx += 2;
                    
                    int infoLength = BufferUtils.byteArrayToInt(bytes, offset + cx, 2);
                    infoLength = infoLength & 0x3FF;
                    cx += 2;

                    // An entry whose descriptors would run past len is not processed, and the walk
                    // stops.
                    if (cx + infoLength > len) {
                        break;
                    }
                    
                    ISet<string> languages = new HashSet<string>();
                    String audioLanguage = "";
                    
                    if (infoLength > 0) {
                        
                        int mx = 0;
                        do {
                            
                            if (mx + 2 > infoLength) {
                                break;
                            }
                            
                            int descriptorTag = bytes[offset + cx + mx] & 0xff;
                            mx++;
                            
                            int descriptorLen = bytes[offset + cx + mx] & 0xff;
                            mx++;
                            
                            if ((descriptorTag == 0x0A) && (descriptorLen >= 3) && (mx + 3 <= infoLength)) {
                                
                                // 0x0A - ISO_639_language_code = LANG(3 bytes) AudioType(1 byte)
                                string stype = null;
                                try {
                                    stype = BufferUtils.byteArrayToString(bytes, offset + cx + mx, 3);
                                }
                                catch (Exception e) {
                                }
                                
                                if (stype != null) {
                                    stype = stype.ToLower();
                                    languages.Add(stype);
                                    if (audioLanguage.Length > 0) {
                                        audioLanguage += ",";
                                    }
                                    audioLanguage += stype;
                                }
                                
                            }
                            
                            // The walk advances by the declared length whether or not the tag was
                            // read, so unknown descriptors are skipped.
                            mx += descriptorLen;
                            
                        }
                        while (mx < infoLength);
                        
                        cx += infoLength;
                        
                    }

                    // The joined string feeds only the log lines. Matching against the language
                    // filter uses the languages set.
                    if (audioLanguage.Length <= 0) {
                        audioLanguage="uknown";
                    }
                
                    if (debugLog) {
                        OBDERELLoggerFactory.getLogger(null).info("RTPDePacketizerMPEGTS.handleRTPPacket: PID: 0x" + string.Format("{0:X}",elementaryPID) + " streamType:" + string.Format("{0:X}",streamType) + " language:" + audioLanguage);						
                    }
                
                    // A negative programIDFilter accepts every program. Otherwise only the
                    // configured program number can import streams.
                    bool filterMatch = (this.programIDFilter < 0) || (this.programIDFilter == programNumber);
                    
                    if (!programids.Contains(programNumber)) {
                        OBDERELLoggerFactory.getLogger(null).info("RTPDePacketizerMPEGTS.handleRTPPacket: " 
                            + (filterMatch ? "IMPORT" : "INGORE") + ": programID[prg:0x" + string.Format("{0:X}",programNumber) + ",filter:" + (this.programIDFilter >= 0 ? "0x" + string.Format("{0:X}",this.programIDFilter) : "none") + "]");
                            programids.Add(programNumber);
                    }

                    if (filterMatch) {	// By default, pick the first audio and video PIDs.

                        int streamAudioCodec = streamTypeToAudioCodec(streamType);
                        int streamVideoCodec = streamTypeToVideoCodec(streamType);
                    
                        if (streamAudioCodec >= 0) {
                                
                            bool addTrack = false;
                        
                            // Precedence: a PID filter beats a language filter. With neither, the
                            // first audio entry in this PMT is taken. prevAudioPID is local, so
                            // "first" restarts with each parsed PMT.
                            if (this.audioPIDFilter >= 0) { // audio PID filter is configured.
                                if (this.audioPIDFilter == elementaryPID) {
                                    addTrack = true;
                                }
    
                            } else if (this.audioLanguageFilter != null) {
                                if (languages.Contains(this.audioLanguageFilter.ToLower())) {
                                    addTrack = true;
                                }
    
                            } else if (prevAudioPID < 0) {
                                addTrack = true;
                                prevAudioPID = elementaryPID;
                            }
                        
                            if (addTrack) {
                            
                                // With a program filter set, a PMT naming a different PID moves
                                // audioPID to it. The existing audio track and codec stay in
                                // place, and the stream is given the value audioPID held before
                                // the change.
                                if (programIDFilter >= 0 && audioPID >= 0 && audioPID != elementaryPID) {
                                    OBDERELLoggerFactory.getLogger(null).info("RTPDePacketizerMPEGTS.handleRTPPacket: SWITCH: audioPID[prg:0x" + string.Format("{0:X}",programNumber) + ",pid:0x" + string.Format("{0:X}",elementaryPID) + ",filter:" + (this.audioPIDFilter >= 0 ? "pid=0x" + string.Format("{0:X}",this.audioPIDFilter) : this.audioLanguageFilter != null ? "lang=" + this.audioLanguageFilter : "none") + "]: streamType:" + FLVUtils.audioCodecToString(streamAudioCodec) + ":" + streamType + " audioLanguage:" + audioLanguage);

                                    rtpTrack.getStream().setMPEGTSAudioPID(this.audioPID);
                                    this.audioPID = elementaryPID;
                                    
                                } else if (audioPID == -1) {
                                    
                                    // First import creates the "mpegts-audio" track. A later,
                                    // different PID with no program filter leaves the first choice
                                    // in place. Track info from any existing "audio" track is
                                    // copied so that codec config already known can be reused.
                                    pids.Add(elementaryPID);

                                    OBDERELLoggerFactory.getLogger(null).info("RTPDePacketizerMPEGTS.handleRTPPacket: IMPORT: audioPID[prg:0x" + string.Format("{0:X}",programNumber) + ",pid:0x" + string.Format("{0:X}",elementaryPID)  + ",filter:" + (this.audioPIDFilter >= 0 ? "pid=0x" + string.Format("{0:X}",this.audioPIDFilter) : this.audioLanguageFilter != null ? "lang=" + this.audioLanguageFilter : "none") + "]: streamType:" + FLVUtils.audioCodecToString(streamAudioCodec) + ":" + streamType + " audioLanguage:" + audioLanguage);
                                    
                                    audioCodec = streamAudioCodec;
                                    
                                    rtpTrack.getStream().setMPEGTSAudioPID(this.audioPID);
                                    
                                    this.audioPID = elementaryPID;
                                    
                                    audioRTPtrack = new RTPTrack(MPEGTSTRACKNAME_AUDIO);
                                    
                                    rtpTrack.getStream().addTrackInternal(audioRTPtrack);
                                    
                                    audioRTPtrack.setStream(rtpTrack.getStream());
                                    
                                    audioRTPtrack.setTrackType(RTPPacket.TYPE_AUDIO);

                                    setAudioCodecId(rtpTrack, audioCodec); // probably AAC

                                    audioWorkingPacket.setCodec(audioCodec);
                                    
                                    RTPTrack a = rtpTrack.getStream().getTrack("audio");
                                    if (a != null) {
                                        IList<string> l = a.getTrackInfoKeys();
                                        foreach(var key in l) {
                                            string val = a.getTrackInfo(key);
                                            audioRTPtrack.addTrackInfo(key, val);
                                        }
                                        audioRTPtrack.extractCodecConfigFromTrackInfo();
                                    }
                                }
                            }
                        
                            // A PID not yet in pids is logged as ignored and then added. The
                            // import branch adds its PID first so that it is not also logged here.
                            if (!pids.Contains(elementaryPID)) {
                                OBDERELLoggerFactory.getLogger(null).info("RTPDePacketizerMPEGTS.handleRTPPacket: INGORE: audioPID[prg:0x" + string.Format("{0:X}",programNumber) + ",pid:0x" + string.Format("{0:X}",elementaryPID)  + ",filter:" + (this.audioPIDFilter >= 0 ? "pid=0x" + string.Format("{0:X}",this.audioPIDFilter) : this.audioLanguageFilter != null ? "lang=" + this.audioLanguageFilter : "none") + "]: streamType:" + FLVUtils.audioCodecToString(streamAudioCodec) + ":" + streamType + " audioLanguage:" + audioLanguage);
                                pids.Add(elementaryPID);
                            }

                        } else if (streamVideoCodec >= 0) {
                            
                            bool addTrack = false;
                            
                            // Video uses the same precedence as audio, minus the language filter:
                            // the PID filter if set, else the first video entry in this PMT.
                            if (this.videoPIDFilter >= 0) { // video PID filter is configured.
                                
                                if (this.videoPIDFilter == elementaryPID) {
                                    addTrack = true;
                                }

                            } else if (prevVideoPID < 0) {
                                
                                addTrack = true;
                                prevVideoPID = elementaryPID;
                            }
                                                    
                            if (addTrack) {
                            
                                if (programIDFilter >= 0 && videoPID >= 0 && videoPID != elementaryPID) {
                                    OBDERELLoggerFactory.getLogger(null).info("RTPDePacketizerMPEGTS.handleRTPPacket: SWITCH: videoPID[prg:0x" + string.Format("{0:X}",programNumber) + ",pid:0x" + string.Format("{0:X}",elementaryPID) + ",filter:" + (this.videoPIDFilter >= 0 ? "0x" + string.Format("{0:X}",this.videoPIDFilter) : "none") + "]: streamType:" + FLVUtils.videoCodecToString(streamVideoCodec) + ":" + streamType);

                                    rtpTrack.getStream().setMPEGTSVideoPID(this.videoPID);
                                    
                                    this.videoPID = elementaryPID;
                                } else if (this.videoPID == -1) {
                                    OBDERELLoggerFactory.getLogger(null).info("RTPDePacketizerMPEGTS.handleRTPPacket: IMPORT: videoPID[prg:0x" + string.Format("{0:X}",programNumber) + ",pid:0x" + string.Format("{0:X}",elementaryPID) + ",filter:" + (this.videoPIDFilter >= 0 ? "0x" + string.Format("{0:X}",this.videoPIDFilter) : "none") + "]: streamType:" + FLVUtils.videoCodecToString(streamVideoCodec) + ":" + streamType);
                                    
                                    pids.Add(elementaryPID);
                                    
                                    videoCodec = streamVideoCodec;
                                    
                                    rtpTrack.getStream().setMPEGTSVideoPID(this.videoPID);
                                    
                                    this.videoPID = elementaryPID;
                                    
                                    videoRTPtrack = new RTPTrack(MPEGTSTRACKNAME_VIDEO);
                                    
                                    rtpTrack.getStream().addTrackInternal(videoRTPtrack);
                                                 
                                    videoRTPtrack.setStream(rtpTrack.getStream());
                                    
                                    videoRTPtrack.setTrackType(RTPPacket.TYPE_VIDEO);

                                    setVideoCodecId(rtpTrack, videoCodec); // probably H264

                                    videoWorkingPacket.setCodec(videoCodec);
                                    
                                    RTPTrack v = rtpTrack.getStream().getTrack("video");
                                    if (v != null) {
                                        IList<string> l = v.getTrackInfoKeys();
                                        foreach (String key in l) {
                                            string val = v.getTrackInfo(key);
                                            videoRTPtrack.addTrackInfo(key,val);
                                        }
                                        videoRTPtrack.extractCodecConfigFromTrackInfo();
                                    }
                                }
                            }

                            if (!pids.Contains(elementaryPID)) {
                                OBDERELLoggerFactory.getLogger(null).info("RTPDePacketizerMPEGTS.handleRTPPacket: INGORE: videoPID[prg:0x" + string.Format("{0:X}",programNumber) + ",pid:0x" + string.Format("{0:X}",elementaryPID) + ",filter:" + (this.videoPIDFilter >= 0 ? "0x" + string.Format("{0:X}",this.videoPIDFilter) : "none") + "]: streamType:" + FLVUtils.videoCodecToString(streamVideoCodec) + ":" + streamType);                                
                                pids.Add(elementaryPID);
                            }
                        }
                        else if (scte35ProcessingEnable && (streamType == 0x86)) {
                            
                            // Stream type 0x86 is logged once and treated as SCTE-35 only when
                            // processing is enabled. The first such PID is kept for the rest of
                            // the stream.
                            if (!pids.Contains(elementaryPID)) {
                                OBDERELLoggerFactory.getLogger(null).info("RTPDePacketizerMPEGTS.handleRTPPacket: INGORE: scte35PID[prg:0x" + string.Format("{0:X}",programNumber) + ",pid:0x" + string.Format("{0:X}",elementaryPID) + ",filter:none]: streamType:" + streamType);                   
                                pids.Add(elementaryPID);
                            }

                            if (scte35PID == -1) {
                                scte35PID = elementaryPID;
                            }
                        }
                        else {
                            if (!pids.Contains(elementaryPID)) {
                                OBDERELLoggerFactory.getLogger(null).info("RTPDePacketizerMPEGTS.handleRTPPacket: INGORE: unkwnPID[prg:0x" + string.Format("{0:X}",programNumber) + ",pid:0x" + string.Format("{0:X}",elementaryPID) + ",filter:none]: streamType:" + streamType);                                    
                                pids.Add(elementaryPID);                                                            
                            }
                        }
                    }
                } while (cx < len);
                    
                
            } 
            catch (Exception e) {
                OBDERELLoggerFactory.getLogger(null).error("RTPDePacketizerMPEGTS.parsePMT: " + e.ToString());
                OBDERELLoggerFactory.getLogger(null).error(e.StackTrace);
            }
        }

        /// <summary>
        /// RTP framing is assumed only when the first byte is not 0x47, len is at least 200, and a
        /// sync byte follows the 12-byte header and its extensions. Raw TS starts with 0x47 and
        /// passes through unchanged.
        /// </summary>
        public void handleRTPPacket(SocketAddress socketAddr, RTPTrack rtpTrack, byte[] bytes, int offset, int len)
		{
			//
			// Handle raw MPEGTS and MPEGTS/RTP
			//
			if ((bytes[offset] != TS_SYNCBYTE) && (len >=200) && (bytes[offset+skipRTPExtensions(bytes, offset, len, RTPHEADERSIZE)] == TS_SYNCBYTE)) {
		
				// Strip RTP padding.
				len = removeRTPPadding(bytes, offset, len);
		
				// Moves offset past the RTP header and its extensions.
				int skip = skipRTPExtensions(bytes, offset, len, RTPHEADERSIZE);
				// When the header and extensions take 12 bytes, a 1328-byte datagram with no
				// padding leaves 1316 bytes, which is seven transport packets.
				offset += skip;
				len -= skip;
			
				if (!reportedMPEGTSoverRTP) {
                    OBDERELLoggerFactory.getLogger(null).info("RTPDePacketizerMPEGTS.handleRTPPacket: MPEG-TS over RTP");
					reportedMPEGTSoverRTP = true;
				}
			}
		
			handleRTPPacketInner(socketAddr, rtpTrack, bytes, offset, len);
		
		}
		
		private class PendingFragment {
			public byte[] bytes = null;
			public int offset = 0;
			public int len = 0;
			public int i = 0;
			public void clear() {
				bytes = null;
				offset = 0;
				len = 0;
				i = 0;
			}
		}

		private class TempChunk {
			public byte[] bytes;
			public int offset;
			public int len;
			
			public TempChunk(byte[] bytes, int offset, int len) {
				this.bytes = bytes;
				this.offset = offset;
				this.len = len;
			}
		}

		/// <summary>
		/// bytes records how much splice_time consumed: 5 when a time is present, 1 otherwise.
		/// </summary>
		public class SpliceTime {
			public bool time_specified_flag;
			public long pts_time;
			public int bytes;
			
			public string toString() {
				return "pts_time: " + pts_time;
			}
		}
        
        /// <summary>
        /// Partial PMT section being reassembled across packets, keyed by PID in pmtDatas. data is
        /// sized to the entry bytes, offset is the fill point, and continuity is the counter the
        /// next packet must carry.
        /// </summary>
        private class PMTHolder {
            public byte[] data = null;
            public int offset = 0;
            public int continuity = -1;
            public int programNumber = 0;
        }

        /// <summary>
        /// Same reassembly state as PMTHolder for a PAT, of which only one is held at a time.
        /// </summary>
        private class PATHolder {
            public byte[] data = null;
            public int offset = 0;
            public int continuity = -1;
        }

		private class H222Descriptor {
			public int descriptorTag;
			public int descriptorLen;
			public int systemId;
			public int pid;
			public byte[] data;
			public int totalLen;
			
			public string toString() {
				return "unknown";
			}
		}

		public class SpliceDescriptor {
			public int splice_descriptor_tag;
			public int descriptor_length;
			public long identifier;
			public byte[] privateBytes = null;
			public int bytes;
			
			public string toString() {
				return "splice_descriptor_tag:" + splice_descriptor_tag + " descriptor_length:" + descriptor_length + " identifier:" + identifier + " privateBytes:" + (privateBytes == null ? "null" : DebugUtils.formatBytesShort(privateBytes));
			}
		}

		/// <summary>
		/// Reads an SCTE-35 splice_time. When the top bit is set, a 33-bit PTS follows in the first
		/// byte's low bit and the next four bytes. For example, FF 00 00 00 10 gives 4294967312.
		/// Callers check spliceTimeFits first.
		/// </summary>
		protected SpliceTime splice_time(byte[] bytes, int offset) {
			
			SpliceTime st = new SpliceTime();
			
			int cx = 0;

			bool time_specified_flag = ((bytes[offset+cx] & 0x80) == 0x80);
			
			if (time_specified_flag) {
				st.pts_time = (bytes[offset+cx] & 0x01); cx++;
				st.pts_time <<= 8; st.pts_time += (bytes[offset+cx] & 0xFF); cx++;
				st.pts_time <<= 8; st.pts_time += (bytes[offset+cx] & 0xFF); cx++;
				st.pts_time <<= 8; st.pts_time += (bytes[offset+cx] & 0xFF); cx++;
				st.pts_time <<= 8; st.pts_time += (bytes[offset+cx] & 0xFF); cx++;
			}
			else {
				cx++;
			}
			
			st.bytes = cx;
			return st;
		}

		/// <summary>
		/// True when the whole splice_time lies before end. For example, pos 10 and end 14 with the
		/// flag set give 10 + 5 = 15 &gt; 14, so the result is false.
		/// </summary>
		private bool spliceTimeFits(byte[] bytes, int offset, int pos, int end) {
			return pos < end && pos + (((bytes[offset+pos] & 0x80) == 0x80) ? 5 : 1) <= end;
		}

		/// <summary>
		/// Reads the tag, the length and a 32-bit identifier, then copies length minus 4 private
		/// bytes. For length 10 it copies 6 private bytes and bytes is 12. A length of 4 or less
		/// still yields bytes = 6.
		/// </summary>
		protected SpliceDescriptor splice_descriptor(byte[] bytes, int offset) {
			
			SpliceDescriptor sd = new SpliceDescriptor();
			
			int cx = 0;

			sd.splice_descriptor_tag = (bytes[offset+cx] & 0xFF); cx++;
			sd.descriptor_length = (bytes[offset+cx] & 0xFF); cx++;

			sd.identifier = (bytes[offset+cx] & 0xFF); cx++;
			sd.identifier <<= 8; sd.identifier += (bytes[offset+cx] & 0xFF); cx++;
			sd.identifier <<= 8; sd.identifier += (bytes[offset+cx] & 0xFF); cx++;
			sd.identifier <<= 8; sd.identifier += (bytes[offset+cx] & 0xFF); cx++;				

			if (sd.descriptor_length > 4) {
				sd.privateBytes = new byte[sd.descriptor_length - 4];
				try {
					System.Array.Copy(bytes, offset+cx, sd.privateBytes, 0, sd.descriptor_length - 4); } catch (System.Exception e) { }
				cx += sd.descriptor_length - 4;
			}
			
			sd.bytes = cx;
			
			return sd;
		}

		/// <summary>
		/// Parses consecutive 188-byte packets starting at offset. A packet without the sync byte
		/// is stepped over as a whole 188 bytes, with no search for the next sync byte.
		/// </summary>
		protected void handleRTPPacketInner(SocketAddress socketAddr, RTPTrack rtpTrack, byte[] bytes, int offset, int len)
		{
			int cx = 0;

			// Input shorter than one transport packet is dropped with a throttled warning.
			if (len < TS_PACKETLEN) {
				if (logThrottle.doLog()) {
	                OBDERELLoggerFactory.getLogger(null).warn("RTPDePacketizerMPEGTS.handleRTPPacket: Incomplete packet: " + TS_PACKETLEN + ":" + len);
				}
				return;
			}

            // cx moves 188 bytes per pass. The method returns when the data ends exactly on a
            // packet boundary and otherwise warns. For example, len 1316 runs seven packets and
            // returns, while len 1320 runs seven and then warns about the 4 extra bytes.
            do {
				int startoffset = 0;
				lastSyncPtr = cx + startoffset;
				lastSyncBuffer = bytes;
				lastSyncOffset = offset;

				int syncBits = bytes[offset+cx+startoffset]; startoffset++;
				if (syncBits != TS_SYNCBYTE) {
					if (logThrottle.doLog())
                        OBDERELLoggerFactory.getLogger(null).warn("RTPDePacketizerMPEGTS.handleRTPPacket: Out of sync: 0x" + string.Format("{0:X}",(0xff & syncBits)));
				}
				else {

					// Header bytes 1 and 2 hold the error flag, the payload-start flag and the
					// 13-bit PID. For example, 0x41 0x00 gives payload start set and PID 0x100.
					bool transportErrorIndicator = (( bytes[offset+cx+startoffset] & 0x80) == 0x80);

					bool payloadUnitStartIndicator = (( bytes[offset+cx+startoffset] & 0x40) == 0x40 );

					int PID = (bytes[offset+cx+startoffset] & 0x1F);
					startoffset++;

					PID = (PID << 8) | (bytes[offset+cx+startoffset] & 0xFF) ;
					startoffset++;

					//
					// Extract adaptation field control and continuity counter
					//
					int adaptationControl = ((bytes[offset+cx+startoffset] & 0x30) >> 4);
					// A value of 0 is only logged. With neither bit set, neither the adaptation
					// branch nor the payload branch runs, so the packet is ignored.
					if (adaptationControl == 0) {
						if (logThrottle.doLog())
                            OBDERELLoggerFactory.getLogger(null).warn("RTPDePacketizerMPEGTS.handleRTPPacket: Adaption field control is zero, strange.");
					}
					// The counter is the low 4 bits of header byte 3. It is compared against the
					// expected value per unit in the addTo*Buffer methods.
					int continuityCounter = bytes[offset+cx+startoffset] & 0xF;
					startoffset++;

					bool pcrFlag = false;
					bool opcrFlag = false;
					bool spliceFlag = false;
					bool transportPrivateDataFlag = false;
					long pcr_base = 0;
					long opcr_base = 0;
					
					// The adaptation field's length byte counts the bytes after itself.
					// startoffset is reset to was + length at the end, so the flag parsing only
					// reads values and cannot misplace the payload. For example, length 7 at
					// startoffset 5 puts the payload at 12.
					if((adaptationControl & 0x2) == 0x2)
					{
						int adaptationFieldLength = bytes[offset+cx+startoffset] & 0xFF;
						startoffset++;

						// Setting startoffset to 188 makes the payload check below fail, so the
						// packet's payload is skipped.
						if (startoffset + adaptationFieldLength > TS_PACKETLEN) {	// Adaptation field cannot extend past the packet.
							startoffset = TS_PACKETLEN;
						}
						else if (adaptationFieldLength > 0) {

							int was = startoffset;

							pcrFlag = (bytes[offset+cx+startoffset] & 0x10) == 0x10;
							opcrFlag = (bytes[offset+cx+startoffset] & 0x8) == 0x8;
							spliceFlag = (bytes[offset+cx+startoffset] & 0x4) == 0x4;
							transportPrivateDataFlag = (bytes[offset+cx+startoffset] & 0x2) == 0x2;
							bool adaptationFieldExtensionFlag = (bytes[offset+cx+startoffset] & 0x1) == 0x1;
							pcr_base = 0;
							opcr_base = 0;
							startoffset++;

							if(pcrFlag)
							{
								// The PCR field is 6 bytes: a 33-bit base, 6 reserved bits and a
								// 9-bit extension. Reading 5 bytes and shifting right by 7 leaves
								// the 33-bit base.
								pcr_base = BufferUtils.byteArrayToLong(bytes, offset+cx+startoffset, 5);
								pcr_base >>= 7;
								startoffset += 4;
				              
								long pcr_ext = BufferUtils.byteArrayToLong(bytes, offset+cx+startoffset, 2);
 								pcr_ext &= 511; // Final 9
								startoffset += 2;
							}
							
							if(opcrFlag) // Original Program Clock Reference
							{
								opcr_base = BufferUtils.byteArrayToLong(bytes, offset+cx+startoffset, 5);
								opcr_base >>= 7;
								startoffset += 4;
				              
								long opcr_ext = BufferUtils.byteArrayToLong(bytes, offset+cx+startoffset, 2);
								opcr_ext &= 511; // Final 9
								startoffset += 2;
							}
							
							if(spliceFlag)
							{
								int counterRemaining = (bytes[offset+cx+startoffset] & 0xFF);
								startoffset++;
							}
							
							if(transportPrivateDataFlag) {
								
								int ptdLen = bytes[offset+cx+startoffset] & 0xff;
								startoffset++;
								startoffset += ptdLen;
							}
							
							// The extension is read only while still inside the declared field.
							// Its length then skips its contents.
							if (adaptationFieldExtensionFlag && startoffset < was + adaptationFieldLength) {
								
								int adaptationFieldExtensionLength = bytes[offset+cx+startoffset] & 0xFF;
								startoffset++;
								startoffset += adaptationFieldExtensionLength;
							}
						
							startoffset = was + adaptationFieldLength;
							
						}	// adaptation field length
					}
					// Payload is handled only when the adaptation field left room in the packet.
					if((adaptationControl & 0x1) == 0x1 && startoffset < TS_PACKETLEN)
					{

						// A PAT section may span several packets. On payload start, the pointer
						// field and the 8 header bytes must fit in this packet, or any partial PAT
						// is dropped.
						if(PID == 0) { // Program Association Table (PAT)

							if (payloadUnitStartIndicator && (startoffset + 1 + (bytes[offset+cx+startoffset] & 0xff) + 8) > TS_PACKETLEN) {	// Section header past the end of the packet.
								patHolder = null;
							}
							else if (!payloadUnitStartIndicator) {	// Middle segment.
								// A continuation is accepted only with the exact expected counter.
								// A gap or a repeat drops the partial section, which then waits
								// for the next payload start.
								if (patHolder != null) {
									int leftToRead = TS_PACKETLEN - startoffset;
									if (leftToRead > 0 && patHolder.continuity == continuityCounter) {
										if ((patHolder.offset + leftToRead) > patHolder.data.Length) {	// Clip to not overrun our buffer.
											leftToRead = patHolder.data.Length - patHolder.offset;
										}
										try {
											System.Array.Copy(bytes,offset+cx+startoffset,patHolder.data,patHolder.offset,leftToRead); } catch (Exception e) { }
										patHolder.offset += leftToRead;
										// The expected counter wraps modulo 16, so 15 is followed
										// by 0.
										patHolder.continuity = (continuityCounter + 1) % 16;
	
										// Once the holder is full, the collected entries are
										// parsed, and the next payload start begins afresh.
										if (patHolder.offset >= patHolder.data.Length) {
											this.parsePAT(rtpTrack, patHolder.data, 0, patHolder.data.Length);		
											patHolder = null; // Fetch new one.
										}
									}
									else {	// Don't continue message or restart it.
										patHolder = null;
									}
								}
							}
							else {
								
								//
								// Skip pointer field value.
								//
								
								int pointer = bytes[offset+cx+startoffset] & 0xff;
								startoffset++;
								startoffset += pointer;
								
								int table_id = bytes[offset+cx+startoffset] & 0xff;
								startoffset++;
								
								// section_length is 12 bits: the low nibble of this byte and all
								// of the next. For example, B0 0D gives 13, which is 9 + one
								// 4-byte entry.
								int section_length = bytes[offset+cx+startoffset] & 0x0f;
								startoffset++;
								section_length <<= 8;
								section_length += bytes[offset+cx+startoffset] & 0xff;
								startoffset++;
								
								int transport_stream_id = BufferUtils.byteArrayToInt(bytes, offset+cx+startoffset, 2);
								startoffset += 2;

								// version_number, current_next_indicator
								startoffset++;

								// section_number
								startoffset++;

								// last_section_number
								startoffset++;

								//
								// RESTART BUFFER:
								// Start a new multi-segment PAT if there's data after this message.
								//
								int leftToRead = TS_PACKETLEN - startoffset;
								int patLen = section_length - 9;	// 9 is the fixed length in PAT.
								// patLen must be positive and under 5120. If the entries fit in
								// the rest of this packet they are parsed now; otherwise a
								// PATHolder starts collecting them. For example, section_length 13
								// gives patLen 4, which is parsed at once.
								if (leftToRead > 0 && patLen > 0 && patLen < 5120) {
									if (patLen > leftToRead) {
										patHolder = new PATHolder();
										patHolder.data = new byte[patLen];
										try {
											System.Array.Copy(bytes,offset+cx+startoffset,patHolder.data,patHolder.offset,leftToRead); } catch (Exception e) { }
										patHolder.offset += leftToRead;
										patHolder.continuity = (continuityCounter + 1) % 16;
									}
									else {	// Fetch and dump the entire message in one shot.
										// section_length - 9 equals patLen here.
										this.parsePAT(rtpTrack, bytes, offset+cx+startoffset, section_length - 9);
										patHolder = null;
									}
								}
								else {
									patHolder = null;
								}	// restart hold check
								
							}	// payloadUnitStart

						} else if(programMapPID.Contains(PID)) { // Program Map Table (PMT)

							// For PMT, the header check allows 12 bytes after the pointer field
							// instead of 8. When the header would cross the packet end, any
							// partial section for this PID is dropped.
							if (payloadUnitStartIndicator && (startoffset + 1 + (bytes[offset+cx+startoffset] & 0xff) + 12) > TS_PACKETLEN) {	// Section header past the end of the packet.
								pmtDatas.Remove(PID);
							}
							else if (!payloadUnitStartIndicator) {	// Middle segment.
								// The dictionary indexer is read without a presence check; a
								// continuation with no stored holder gets null and is dropped.
								PMTHolder pmtHolder = this.pmtDatas[PID]; // By Channel
								Boolean doRemoveHolder = false;
								
								if (pmtHolder != null) {
									int leftToRead = TS_PACKETLEN - startoffset;
									if (leftToRead > 0 && pmtHolder.continuity == continuityCounter) {
										if ((pmtHolder.offset + leftToRead) > pmtHolder.data.Length) {	// Clip to not overrun our buffer.
											leftToRead = pmtHolder.data.Length - pmtHolder.offset;
										}
										try {
											System.Array.Copy(bytes,offset+cx+startoffset,pmtHolder.data,pmtHolder.offset,leftToRead); } catch (Exception e) { }
										pmtHolder.offset += leftToRead;
										pmtHolder.continuity = (continuityCounter + 1) % 16;
	
										// The completed section is parsed with the program number
										// saved when it started, and its holder is then removed.
										if (pmtHolder.offset >= pmtHolder.data.Length) {
											this.parsePMT(rtpTrack, pmtHolder.programNumber, pmtHolder.data, 0, pmtHolder.data.Length);		
											doRemoveHolder = true; // complete
										}
									}
									else {	// Don't continue message or restart it.
										doRemoveHolder = true;
									}
								}
								else {
									doRemoveHolder = true; // Don't do anything.
								}
								
								if (doRemoveHolder) {
									pmtDatas.Remove(PID); // By channel
								}
							}
							else {
								
								// Skip pointer field value.
								int pointer = bytes[offset+cx+startoffset] & 0xff;
								startoffset++;
								startoffset += pointer;
								
								int table_id = bytes[offset+cx+startoffset] & 0xff;
								startoffset++;
								
								int section_length = bytes[offset+cx+startoffset] & 0x0f;
								startoffset++;
								
								section_length <<= 8;
								section_length += bytes[offset+cx+startoffset] & 0xff;
								section_length &= 0x03FF;
								startoffset++;
								
								// Marks the first byte counted after section_length.
								// pmtHeaderLength then covers the 9 bytes from program number
								// through program info length.
								int programNumberStartOffset = startoffset;
								int programNumber = BufferUtils.byteArrayToInt(bytes, offset+cx+startoffset, 2);
								startoffset += 2;
								
								// version_number, current_next_indicator
								startoffset++;
								
								// section_number
								startoffset++;
								
								// last_section_number
								startoffset++;
								
								int pcrPID = BufferUtils.byteArrayToInt(bytes, offset+cx+startoffset, 2);
								pcrPID &= 0x1FFF;
								startoffset += 2;	// PCR PID
							
								int programInfoLength = BufferUtils.byteArrayToInt(bytes, offset+cx+startoffset, 2);
								programInfoLength &= 0x3FF;
								startoffset += 2;

								int pmtHeaderLength = startoffset - programNumberStartOffset;
								if (programInfoLength > 0) {
									startoffset += programInfoLength;
								}

								// For example, section_length 23 with no program info gives 23 - 9
								// - 0 - 4 = 10, which is two 5-byte entries with no descriptors.
								int pmtLen = section_length - pmtHeaderLength - programInfoLength - 4;	// 4 is the CRC32
								int leftToRead = TS_PACKETLEN - startoffset;
                                bool shouldDropPMT = false;
                                
								//
								// RESTART BUFFER:
								// Start a new multi-segment PMT if there's data after this message.
								//
								if (leftToRead > 0 && pmtLen > 0 && pmtLen < 5120) {
									if (pmtLen > leftToRead) {
										PMTHolder pmtHolder = new PMTHolder();
										pmtHolder.data = new byte[pmtLen];
										pmtHolder.offset = 0;
										pmtHolder.continuity = (continuityCounter + 1) % 16;
										pmtHolder.programNumber = programNumber;
										try {
											System.Array.Copy(bytes, offset+cx+startoffset, pmtHolder.data, pmtHolder.offset, leftToRead); } catch (Exception e) { }
										pmtHolder.offset += leftToRead;
										
										// Replaces a holder left by a section whose last piece
										// was lost.
										pmtDatas[PID] = pmtHolder;
									}
									else {	// Read once.
										this.parsePMT(rtpTrack, programNumber, bytes, offset+cx+startoffset, pmtLen);
										shouldDropPMT = true;
									}
								}
								else {
									shouldDropPMT = true;
								}
								
								if ( shouldDropPMT )
									pmtDatas.Remove(PID);

							}	// payloadUnitStart

						} else if(networkPID != -1 && PID == networkPID) { // Network Information Table
							// Not processed.
							
						} else if (scte35PID != -1 && PID == scte35PID && (startoffset + 1 + (bytes[offset+cx+startoffset] & 0xff) + 14) > TS_PACKETLEN) {	// SCTE-35 section header past the end of the packet
							// Not processed.

						} else if (scte35PID != -1 && PID == scte35PID) {	// SCTE-35 splice information

							// Does not yet support partial detection, just grab the buffer
							int pointer = bytes[offset+cx+startoffset] & 0xff;
							startoffset++;
							startoffset += pointer;
							
							// The section is parsed from this packet alone and nothing is kept.
							// Fields are read to advance startoffset, and goodSIT records whether
							// each one fitted before sectionEnd.
							int table_id = bytes[offset+cx+startoffset] & 0xff;	// 252
							startoffset++;
							
							int section_length = bytes[offset+cx+startoffset] & 0x0F;
							section_length <<= 8;
							startoffset++;
							section_length += bytes[offset+cx+startoffset] & 0xFF;
							startoffset++;

							// Parse no further than the end of the section or of this packet.
							int sectionEnd = Math.Min(startoffset + section_length, TS_PACKETLEN);
							
							// protocol_version
							startoffset++;
							
							// encrypted_packet, encryption_algorithm, pts_adjustment
							long pts_adjustment = bytes[offset+cx+startoffset] & 0x01; startoffset++;
							// pts_adjustment is 33 bits: the low bit of the first byte plus the
							// next four bytes.
							pts_adjustment <<= 8; pts_adjustment += bytes[offset+cx+startoffset] & 0xFF; startoffset++;
							pts_adjustment <<= 8; pts_adjustment += bytes[offset+cx+startoffset] & 0xFF; startoffset++;
							pts_adjustment <<= 8; pts_adjustment += bytes[offset+cx+startoffset] & 0xFF; startoffset++;
							pts_adjustment <<= 8; pts_adjustment += bytes[offset+cx+startoffset] & 0xFF; startoffset++;
							
							// cw_index
							startoffset++;
							
							// tier
							startoffset++;
							
							// splice_command_length is 12 bits. The parse that follows relies on
							// sectionEnd rather than on this length.
							int splice_command_length = bytes[offset+cx+startoffset] & 0x0F; startoffset++;
							splice_command_length <<= 8;
							splice_command_length += bytes[offset+cx+startoffset] & 0xFF; startoffset++;
							
							int splice_command_type = bytes[offset+cx+startoffset] & 0xFF; startoffset++;
							
							bool goodSIT = true;
							// splice insert needs its 4-byte event id and the flag byte inside the
							// section, which is why the check is startoffset + 5.
							if (splice_command_type == SPLICECOMMANDTYPE_SPLICEINSERT && startoffset + 5 > sectionEnd) {
								goodSIT = false;
							}
							else if (splice_command_type == SPLICECOMMANDTYPE_SPLICEINSERT) {
								long splice_event_id = bytes[offset+cx+startoffset] & 0xFF; startoffset++;
								splice_event_id <<= 8; splice_event_id += bytes[offset+cx+startoffset] & 0xFF; startoffset++;
								splice_event_id <<= 8; splice_event_id += bytes[offset+cx+startoffset] & 0xFF; startoffset++;
								splice_event_id <<= 8; splice_event_id += bytes[offset+cx+startoffset] & 0xFF; startoffset++;
								// A cancelled event carries no further splice_insert fields, so
								// parsing goes straight to the descriptor loop with goodSIT still
								// true.
								int splice_event_cancel_indicator = (bytes[offset+cx+startoffset] >> 7) & 0x01; startoffset++;
								if (splice_event_cancel_indicator == 0 && startoffset >= sectionEnd) {
									goodSIT = false;
								}
								else if (splice_event_cancel_indicator == 0) {
									
									bool program_splice_flag = (bytes[offset+cx+startoffset] & 0x40) == 0x40;
									bool duration_flag = (bytes[offset+cx+startoffset] & 0x20) == 0x20;
									bool splice_immediate_flag = (bytes[offset+cx+startoffset] & 0x10) == 0x10;
									startoffset++;
									
									// A single program-wide splice time is read only when the
									// splice is not immediate.
									if (program_splice_flag && !splice_immediate_flag) {
										if (spliceTimeFits(bytes, offset+cx, startoffset, sectionEnd)) {
											SpliceTime st = splice_time(bytes, offset+cx+startoffset);
											startoffset += st.bytes;
										}
										else {
											goodSIT = false;
										}
									}
									
									// Without program splice, a count byte lists components, each
									// with a tag and, unless the splice is immediate, its own
									// splice_time. Any field that would pass sectionEnd clears
									// goodSIT and ends the loop.
									if (goodSIT && !program_splice_flag) {
										goodSIT = (startoffset < sectionEnd);
										int component_count = goodSIT ? (bytes[offset+cx+startoffset] & 0xFF) : 0; startoffset++;
										for (int x=0; goodSIT && x<component_count; x++) {
											// component_tag
											startoffset++;
											
											if (!splice_immediate_flag) {
												if (spliceTimeFits(bytes, offset+cx, startoffset, sectionEnd)) {
													SpliceTime st = splice_time(bytes, offset+cx+startoffset);
													startoffset += st.bytes;
												}
												else {
													goodSIT = false;
												}
											}
											
										}
									}
									
									// break_duration takes 5 bytes and holds a 33-bit duration in
									// the same layout as pts_adjustment.
									if (goodSIT && duration_flag && startoffset + 5 > sectionEnd) {
										goodSIT = false;
									}

									if (goodSIT && duration_flag) {
										long duration = (bytes[offset+cx+startoffset] & 0x01); startoffset++;
										duration <<= 8; duration += (bytes[offset+cx+startoffset] & 0xFF); startoffset++;
										duration <<= 8; duration += (bytes[offset+cx+startoffset] & 0xFF); startoffset++;
										duration <<= 8; duration += (bytes[offset+cx+startoffset] & 0xFF); startoffset++;
										duration <<= 8; duration += (bytes[offset+cx+startoffset] & 0xFF); startoffset++;
									}
									
									if (goodSIT && startoffset + 2 > sectionEnd) {
										goodSIT = false;
									}

									if (goodSIT) {
										int unique_program_id = bytes[offset+cx+startoffset] & 0xFF; startoffset++;
										unique_program_id <<= 8; unique_program_id += bytes[offset+cx+startoffset] & 0xFF; startoffset++;
									}

									// avail_num
									startoffset++;

									// avails_expected
									startoffset++;
								}
							}
							else {
								OBDERELLoggerFactory.getLogger(null).warn("RTPDePacketizerH222.handleRTPPacket: Unsupported splice command type: splice_command_type: " + splice_command_type);
								goodSIT = false;
							}
							
							// The loop needs at least 6 bytes left, both in the declared length
							// and in the section. For example, a loop length of 12 holding one
							// descriptor of length 10 consumes 12 bytes and stops.
							if (goodSIT && startoffset + 2 <= sectionEnd) {
								int descriptor_loop_length = bytes[offset+cx+startoffset] & 0xFF; startoffset++;
								descriptor_loop_length <<= 8;
								descriptor_loop_length += bytes[offset+cx+startoffset] & 0xFF; startoffset++;
							
								int splice_descriptor_count = 0;
								while (descriptor_loop_length >= 6 && startoffset + 6 <= sectionEnd) {
									SpliceDescriptor sd = splice_descriptor(bytes, offset+cx+startoffset);
									startoffset += sd.bytes;
									descriptor_loop_length -= sd.bytes;
									splice_descriptor_count ++;
								}							
							}
							
						} else if ((audioPID >= 0 && PID == audioPID) || (videoPID >= 0 && PID == videoPID)) { // Audio or Video Stream

							// For continuation packets, packetLen, pts and dts stay -1, and
							// pesHeaderValid only changes on a payload start.
							int packetLen = -1;
							long pts = -1;
							long dts = -1;
							bool pesHeaderValid = true;
							
							if (payloadUnitStartIndicator == true) {
								
								// Start
								
								int was = startoffset;
								// The scan for 00 00 01 stops at 185, so the three-byte compare
								// stays inside the packet. If no start code is found, every
								// scanned byte goes to the previous unit and the header check
								// below fails.
								int avail = 185;
								int a = 0;
								
								while (startoffset < avail) {
									if (
										(bytes[offset+cx+startoffset+0] == 0) &&
										(bytes[offset+cx+startoffset+1] == 0) &&
										(bytes[offset+cx+startoffset+2] == 1)
									) break;
									startoffset++;
									a++;
								}
								
								// Bytes before the start code belong to the previous unit. They
								// are appended to it before the new PES start flushes it.
								if (a > 0) {
									if (PID == audioPID) {
										this.addToAudioBuffer(rtpTrack, continuityCounter, bytes, offset+cx+was, a);
									}
									else if (PID == videoPID) {
										this.addToVideoBuffer(rtpTrack, continuityCounter, bytes, offset+cx+was, a);
									}
								}
							
								// The PES header must lie within this packet.
								pesHeaderValid = (startoffset + 9 <= TS_PACKETLEN) && (startoffset + 9 + (bytes[offset+cx+startoffset+8] & 0xff) <= TS_PACKETLEN);
							}

							// The first 9 bytes reach PES_header_data_length, and the optional
							// fields it counts must also end inside this packet.
							if (payloadUnitStartIndicator && pesHeaderValid) {

								// At this point the pointer is now at the new range. Parse.

								//packetStartCodePrefix
								BufferUtils.byteArrayToInt(bytes, offset+cx+startoffset, 3);
								startoffset += 3;

								//streamID
								startoffset++;

								//PESpacketLength
								packetLen = BufferUtils.byteArrayToInt(bytes, offset+cx+startoffset, 2);
								startoffset += 2;

								// optionalPESheader section: scrambling control, priority, alignment, copyright, original
								startoffset++;

								//PTSDTSflags
								int PTSDTSflags = ((bytes[offset+cx+startoffset] >> 6) & 0x3);

								//ESCRflag
								bool ESCRflag = (bytes[offset+cx+startoffset] & 0x20) == 0x20;

								//ESrateflag
								bool ESrateflag = (bytes[offset+cx+startoffset] & 0x10) == 0x10;

								//DSMtrickModeFlag
								bool DSMtrickModeFlag = (bytes[offset+cx+startoffset] & 0x8) == 0x8;

								//additionalCopyInfoFlag
								bool additionalCopyInfoFlag = (bytes[offset+cx+startoffset] & 0x4) == 0x4;

								//PESCRCflag
								bool PESCRCflag = (bytes[offset+cx+startoffset] & 0x2) == 0x2;
								
								//PESextensionFlag
								bool PESextensionFlag = (bytes[offset+cx+startoffset] & 0x1) == 0x1;
								startoffset++;

								//PESHeaderDataLength
								int PESHeaderDataLength = bytes[offset+cx+startoffset] & 0xff;
								startoffset++;

								int PESHeaderStart = startoffset;
								int PESHeaderEnd = PESHeaderStart + PESHeaderDataLength;

								// Timestamps are only read when they lie within the header.
								if (PESHeaderStart + 10 > PESHeaderEnd) {
									// PTS needs 5 header bytes and PTS with DTS needs 10. With 7
									// bytes, flags 3 become 2 and only PTS is read; with 3 bytes,
									// neither is read.
									PTSDTSflags &= 2;
								}
								if (PESHeaderStart + 5 > PESHeaderEnd) {
									PTSDTSflags = 0;
								}

								// Payload length is what's left after the flags and optional header fields.
								packetLen -= (PESHeaderDataLength + 3);
								// For example, PES_packet_length 1000 with 10 bytes of header data
								// leaves 987. A length field of 0 goes negative and is clamped to
								// 0, which leaves the unit without a size check.
								if (packetLen < 0) {
									packetLen = 0;
								}
								
		          				// Each 33-bit timestamp spans 5 bytes with marker bits: 3 bits
		          				// from the first byte, then 15 bits from each following pair. Each
		          				// right shift drops a marker bit.
		          				if ((PTSDTSflags & 2) == 2) {

									pts = 0;
									pts += (bytes[offset+cx+startoffset] >> 1) & 0x07; startoffset++;
									pts <<= 8; pts += bytes[offset+cx+startoffset] & 0xFF; startoffset++;
									pts <<= 7; pts += (bytes[offset+cx+startoffset] >> 1) & 0x7F; startoffset++;
									pts <<= 8; pts += bytes[offset+cx+startoffset] & 0xFF; startoffset++;
									pts <<= 7; pts += (bytes[offset+cx+startoffset] >> 1) & 0x7F; startoffset++;
									pts += debugTSOffset;

									if ((PTSDTSflags & 1) == 1) {

										dts = 0;
										dts += (bytes[offset+cx+startoffset] >> 1) & 0x07; startoffset++;
										dts <<= 8; dts += bytes[offset+cx+startoffset] & 0xFF; startoffset++;
										dts <<= 7; dts += (bytes[offset+cx+startoffset] >> 1) & 0x7F; startoffset++;
										dts <<= 8; dts += bytes[offset+cx+startoffset] & 0xFF; startoffset++;
										dts <<= 7; dts += (bytes[offset+cx+startoffset] >> 1) & 0x7F; startoffset++;
										dts += debugTSOffset;
									}
								}
								
								// The remaining optional fields are skipped by their fixed sizes.
								// The realignment below puts startoffset back on the payload even
								// if these counts differ from the header.
								if (ESCRflag) {
									// ESCR base and extension
									startoffset += 6;
								}

								if (ESrateflag) {
									startoffset += 3;
								}

								if (DSMtrickModeFlag) {
									startoffset++;
								}

								if (additionalCopyInfoFlag) {
									startoffset++;
								}

								if (PESCRCflag) {
									if (startoffset + 2 <= PESHeaderEnd) {
										BufferUtils.byteArrayToInt(bytes, offset+cx+startoffset, 2);
									}
									startoffset += 2;
								}

								// Extension sub-fields are read only while startoffset is still
								// inside the header data.
								if (PESextensionFlag && startoffset < PESHeaderEnd) {
									
									bool PESprivateDataFlag = (bytes[offset+cx+startoffset] & 0x80) == 0x80;
									bool packFieldFlag = (bytes[offset+cx+startoffset] & 0x40) == 0x40;
									bool seqCountFlag = (bytes[offset+cx+startoffset] & 0x20) == 0x20;
									bool p_STDbufferFlag = (bytes[offset+cx+startoffset] & 0x10) == 0x10;
									bool ext2Flag = (bytes[offset+cx+startoffset] & 0x1) == 0x1;
									startoffset++;
									
									if (PESprivateDataFlag) {
										startoffset += 16;
									}
									
									if (packFieldFlag && startoffset < PESHeaderEnd) {
										int packFieldLength = bytes[offset+cx+startoffset] & 0xff;
										startoffset++;
										startoffset += packFieldLength;
									}
									
									if (seqCountFlag) {
										startoffset += 2;
									}
									
									if (p_STDbufferFlag) { 
										startoffset++;
									}
									
									if (ext2Flag && startoffset < PESHeaderEnd) {
								
										//PES_extension_field_length
										int PES_extension_field_length = bytes[offset+cx+startoffset] & 0x7F;
										startoffset++;
										startoffset += PES_extension_field_length;
									}
								}
								
								// Payload begins at PESHeaderStart + PESHeaderDataLength whatever
								// the optional fields consumed. Only an overrun is logged.
								if ((startoffset - PESHeaderStart) != PESHeaderDataLength) {
									if (((startoffset - PESHeaderStart) > PESHeaderDataLength) && logThrottle.doLog()) {
										OBDERELLoggerFactory.getLogger(null).warn("RTPDePacketizerMPEGTS.handleRTPPacket: PES Packet length problem: " + (startoffset - PESHeaderStart) + ":" + PESHeaderDataLength);
									}
									startoffset = (PESHeaderStart + PESHeaderDataLength);
								}
								
							}	// 1:PUSI

							if (!pesHeaderValid) {
								// PES header incomplete, payload not processed.
							}
							else if (PID == audioPID) {
								
								// A new PES start closes the previous audio unit, then opens the
								// next with this PES's length and time. Its payload is added after
								// that.
								if (payloadUnitStartIndicator) {
									this.flushAudioBuffer(rtpTrack);
									this.startAudioBuffer(rtpTrack, packetLen, pts, dts);
								}
								
								this.addToAudioBuffer(rtpTrack, continuityCounter, bytes, offset+cx+startoffset, TS_PACKETLEN - startoffset);
								
							}
							else if (PID == videoPID) {
								
								// A PES without PTS leaves thisVideoStartPTS unchanged, so it
								// compares equal below and is joined to the open unit.
								if (pts >= 0) {
									thisVideoStartPTS = pts;
								}
								
								if (videoIsAligned) {
									
									if (payloadUnitStartIndicator) {
	
										// For example, PES starts with PTS 9000 and then 9000
										// again are joined, the second adding its length through
										// extendVideoBuffer. A following PTS of 12000 flushes the
										// unit and starts a new one.
										if ((videoExtensionCount > videoExtensionCountMax) || (lastVideoStartPTS != thisVideoStartPTS)) {
											if (startedVideoBuffer) {
												this.flushVideoBuffer(rtpTrack);
											}
											this.startVideoBuffer(rtpTrack, packetLen, pts, dts);
											startedVideoBuffer = true;
											lastVideoStartPTS = thisVideoStartPTS;
											videoExtensionCount = 0;
										}
										else {
											if (startedVideoBuffer) {
												this.extendVideoBuffer(rtpTrack, packetLen);
											}
											videoExtensionCount ++;
										}
									}
									
									// The payload is appended after any flush or start, so the
									// start packet's data lands in the new unit.
									this.addToVideoBuffer(rtpTrack, continuityCounter, bytes, offset+cx+startoffset, TS_PACKETLEN - startoffset);
								}
								else {
									
									// The packet after an unaligned PES start is added to the
									// waiting bytes. Once two packets are held, the first start
									// code splits them: bytes before it finish the previous unit
									// and the rest begin a new one. Without a start code the
									// waiting bytes are discarded.
									if (videoAlignWaiting != null) {
										try {
											System.Array.Copy(bytes, offset+cx+startoffset, videoAlignWaiting, videoAlignWaitingLen, TS_PACKETLEN - startoffset); } catch (Exception e) { }
										videoAlignWaitingLen += (TS_PACKETLEN - startoffset);
										videoAlignWaitingCount++;
										
										if (videoAlignWaitingCount >= 2) {	// Search for a start code across the waiting packets.
											for (int w=0; w<(videoAlignWaitingLen-2); w++) {
												if (
													(videoAlignWaiting[w+0] == 0x0) &&
													(videoAlignWaiting[w+1] == 0x0) &&
													(videoAlignWaiting[w+2] == 0x1)
												) {
													// A zero just before 00 00 01 is taken as part of a
													// four-byte start code, so that zero stays with the
													// new unit.
													if (w > 0 && videoAlignWaiting[w-1] == 0x0) {
														w--;
													}

													// Push the remaining bytes and finish the previous packet
													if (w > 0 && startedVideoBuffer) {
														this.addToVideoBuffer(rtpTrack, -1, videoAlignWaiting, 0, w);
													}
													if (startedVideoBuffer) {
														this.flushVideoBuffer(rtpTrack);
													}
													
													// Start a new unit and buffer
													this.startVideoBuffer(rtpTrack, 0, videoAlignpesPTS, videoAlignpesDTS);
													startedVideoBuffer = true;
													this.addToVideoBuffer(rtpTrack, -1, videoAlignWaiting, w, videoAlignWaitingLen - w);

													break;
												}
											}
											
											videoAlignWaiting = null;
											videoAlignWaitingCount = 0;
											videoAlignWaitingLen = 0;
										}
									}
									else {
										
										// An unaligned PES start that opens a new unit is parked
										// in videoAlignWaiting instead of being appended. Its
										// length and timestamps are saved for when the unit
										// begins.
										if (payloadUnitStartIndicator) {
	
											if ((videoExtensionCount > videoExtensionCountMax) || (lastVideoStartPTS != thisVideoStartPTS)) {
												videoAlignpesPacketLen = packetLen;
												videoAlignpesPTS = pts;
												videoAlignpesDTS = dts;
												videoAlignWaiting = new byte[1024];
												videoAlignWaitingCount = 0;
												videoAlignWaitingLen = 0;
												try {
													System.Array.Copy(bytes, offset+cx+startoffset, videoAlignWaiting, videoAlignWaitingLen, TS_PACKETLEN - startoffset); } catch (Exception e) { }
												videoAlignWaitingLen += (TS_PACKETLEN - startoffset);
												videoAlignWaitingCount++;
												lastVideoStartPTS = thisVideoStartPTS;
												videoExtensionCount = 0;
											}
											else {
												if (startedVideoBuffer) {
													this.extendVideoBuffer(rtpTrack, 0);
												}
												videoExtensionCount ++;
											}
										}
										
										// Payload goes straight to the open unit only while
										// nothing is waiting, so a parked start packet is not
										// added twice.
										if (videoAlignWaiting == null) {
											this.addToVideoBuffer(rtpTrack, -1, bytes, offset+cx+startoffset, TS_PACKETLEN - startoffset);
										}
									}
								}
							}
							
						}
					}	// has payload

				}	// sync

				cx += TS_PACKETLEN;
			
                if (cx == len)
                {
                    return; // Exits this.
                }

            }while (cx + TS_PACKETLEN <= len);
			
			if (logThrottle.doLog()) {
                OBDERELLoggerFactory.getLogger(null).warn("RTPDePacketizerMPEGTS.handleRTPPacket: Incomplete packet: " + (cx + TS_PACKETLEN) + ":" + len);
			}
		}
		
		/// <summary>
		/// Audio is written only when the unit filled exactly to its PES length; otherwise it is
		/// discarded. Timecodes turn ticks into milliseconds, so 900000 at timescale 90000 becomes
		/// 10000 ms. The reset at the end runs even after an exception.
		/// </summary>
		private void flushAudioBuffer(RTPTrack rtpTrack) {

			try {

				if ((audioBufferSize > 0) &&
					(audioBufferPos == audioBufferSize)
				) {
					
					int timescale = rtpTrack.getTimescale();
					long timecode = (long)Math.Round((audioTC.get() * 1000d / timescale));
					
					// Separate stage to determine packetization.
					if (!audioIsAligned && audioBuffer != null) {
						
						// Combine left-over buffer and audioBuffer in one place.
						if (audioBufferLeftover != null) {
							// The leftover is copied into the space addToAudioBuffer left at the
							// front of audioBuffer, so a frame split across PES packets is
							// contiguous again.
							try {
								System.Array.Copy(audioBufferLeftover, 0, audioBuffer, 0, audioBufferLeftover.Length); } catch (Exception e) { }
							audioBufferLeftover = null;
						}
						
						int used = 0;

						long tc = audioTC.get();

						if (audioCodec == IVHost.CODEC_AUDIO_AAC) {
							
							int n = 0;
							int m = 0;
							
							// An ADTS header is tried at n, moving on one byte when it fails. A
							// frame is accepted only when another 0xFFF sync follows it directly.
							// Each accepted frame is written without its header, and tc advances
							// by samples × timescale / sampleRate; for example, 1024 samples at
							// 48000 Hz and timescale 90000 adds 1920.
							while (true) {
								
								bool doSignalCodec = false;
								
								AACFrame frame = AACUtils.decodeFrame(audioBuffer, n);
								
								if (frame == null) {
									n++;	// Search ahead for an ADTS header/frame.
								}
								else {

									int len = frame.getSize();
									
									if (len <= 0) {
										n++;
									} else {
									
										int startAdts = n + len;

										// The last frame has no following header to confirm it, so
										// scanning stops and the frame stays in the leftover.
										if ((startAdts + 2) >= audioBuffer.Length) {
											break;
										}
																			
										if (((audioBuffer[startAdts + 0] & 0xff) == 0xFF) &&
											((audioBuffer[startAdts + 1] & 0xF0) == 0xF0)
										){
											
											if (audioCodecStreamRate >= 0) {
												doSignalCodec = !AACUtils.compareFrameParams(audioBuffer, n, audioCodecStreamRate, audioCodecChannels);
											}
											else {
												doSignalCodec = true;
											}
											
											// The header is 7 bytes, or 9 when a CRC follows it.
											int adtsSkip = frame.isErrorBitsAbsent() ? 7 : 9;
											
											if (doSignalCodec) {
												
												audioCodecStreamRate = frame.getRateIndex();
												audioCodecChannels = frame.getChannelIndex();
												
												byte[] codecConfig = new byte[2];
												AACUtils.encodeAACCodecConfig(frame, codecConfig, 0);

												// Update media track codec config
												audioRTPtrack.setCodecConfig(codecConfig);
												
												rtpTrack.getStream().resetSentMetadataFlag();
												
												audioSendCodeConfig = true;
												
											}

											timecode = (long)Math.Round((tc * 1000d / timescale));
											
											if (audioSendCodeConfig) {
												
												if (audioCodec == IVHost.CODEC_AUDIO_AAC) {

													byte[] audioCodecConfig = audioRTPtrack.getCodecConfig();
													
													if (debugLog) {
							                            OBDERELLoggerFactory.getLogger(null).debug("RTPDePacketizerMPEGTS.flushAudioBuffer: audioCodecConfig: " + DebugUtils.formatBytesShort(audioCodecConfig));
													}
													
													RTPUtils.writeCodecConfig(audioRTPtrack, timecode, audioCodecConfig);
												}
												
												audioSendCodeConfig = false;
											}
											
											audioWorkingPacket.clearFragments();
											audioWorkingPacket.setTimecode(timecode);
											RTPPacketFragment fragment = new RTPPacketFragment(audioBuffer, n+adtsSkip, len-adtsSkip);
											audioWorkingPacket.addFragment(fragment);
											audioWorkingPacket.write(audioRTPtrack, timecode);
											
											int sampleRate = frame.getSampleRate(); // Always something
											// When the sample rate is unknown, tc advances by the
											// raw sample count.
											if (sampleRate > 0) {
												tc += (frame.getSampleCount() * timescale) / sampleRate;
											}
											else {
												tc += frame.getSampleCount();
											}
											
											n += len;
											used = n;
											audioBufferMaxSize = Math.Max(audioBufferMaxSize, len);
											m++;
										}
										else {
											n ++;
										}
									
										// Fewer than 7 bytes cannot hold another ADTS header.
										if(n >= (audioBuffer.Length - 7)) {
											break;
										}
									}
								}
							}
						}
						else if (audioCodec == IVHost.CODEC_AUDIO_MP3) {
							OBDERELLoggerFactory.getLogger(null).warn("RTPDePacketizerMPEGTS.flushAudioBuffer: MP3 not supported");
						}
						
						//
						// Store left-overs until the next go 'round
						//
						int res = audioBuffer.Length - used;
						// used marks the end of the last written frame, and the rest is saved for
						// the next unit unless it is too long. For example, with a largest frame
						// of 400, a 300-byte tail is kept and a 1500-byte tail is dropped.
						if (res > 0) {
							if ((audioBufferMaxSize <= 0) || (res <= (audioBufferMaxSize * 3))) {	// Sanity on leftovers frame length.
								audioBufferLeftover = new byte[res];
								try {
									System.Array.Copy(audioBuffer, used, audioBufferLeftover, 0, audioBufferLeftover.Length); } catch (Exception e) { }
							}
						}
						audioBuffer = null;
					}
				
					// For AAC, aligned output waits until the audio track holds codec config.
					// Other codecs start at once.
					if (audioFirstPacket) {
						
						if (audioCodec != IVHost.CODEC_AUDIO_AAC || audioRTPtrack.isCodecConfig()) {
							audioFirstPacket = false;
						}
					}

					if (audioSendCodeConfig) {
						
						if (audioCodec == IVHost.CODEC_AUDIO_AAC) {

							byte[] audioCodecConfig = audioRTPtrack.getCodecConfig();
							
							if (debugLog) {
	                            OBDERELLoggerFactory.getLogger(null).debug("RTPDePacketizerMPEGTS.flushAudioBuffer: audioCodecConfig: " + DebugUtils.formatBytesShort(audioCodecConfig));
							}
							
							RTPUtils.writeCodecConfig(audioRTPtrack, timecode, audioCodecConfig);
						}
						
						audioSendCodeConfig = false;
					}
					
					// Codec config flowed before here.
					if (!audioFirstPacket && audioIsAligned) {
						
						// audioBuffer is set only when one PES held several frames, and each frame
						// is written without its header. For example, an 800-byte PES holding two
						// 400-byte frames writes 393 bytes at tc, then 393 more, and stops when
						// start reaches 0.
						if (audioBuffer != null) {
							
							long tc = audioTC.get();
							int used = 0;
							
							if (audioCodec == IVHost.CODEC_AUDIO_AAC) {
	
								int start = audioBufferPos;
								while (start > 7) {
									
									timecode = (long)Math.Round((tc * 1000d / timescale));
									
									AACFrame frame = AACUtils.decodeFrame(audioBuffer, used);
									
									if (frame == null) {
										break;
									}
									else {

										start -= 7;
										used += 7;
									
										int len = frame.getSize();
										if (len <= 7) {
											break;
										}
										if (start < (len-7)) {
											break;
										}
										
										if (debugLog) {
                                            OBDERELLoggerFactory.getLogger(null).debug("RTPDePacketizerMPEGTS.flushAudioBuffer: packet: " + timecode);
										}

										// When a CRC is present, its 2 extra header bytes are
										// skipped on top of the 7 already counted.
										int adtsHeader = frame.isErrorBitsAbsent() ? 0 : 2;
										audioWorkingPacket.clearFragments();
										audioWorkingPacket.setTimecode(timecode);
										RTPPacketFragment fragment = new RTPPacketFragment(audioBuffer, used+adtsHeader, len-7-adtsHeader);
										audioWorkingPacket.addFragment(fragment);
										audioWorkingPacket.write(audioRTPtrack, timecode);
										
										start -= (len-7);
										used += (len-7);
										
										if (start <= 0) {
											break;
										}
										
										int sampleRate = frame.getSampleRate(); // Always something
										if (sampleRate > 0) {
											tc += (frame.getSampleCount() * timescale) / sampleRate;
										}
										else {
											tc += frame.getSampleCount();
										}
									}
								}
							}
							else if (audioCodec == IVHost.CODEC_AUDIO_MP3) {
								OBDERELLoggerFactory.getLogger(null).warn("RTPDePacketizerMPEGTS.flushAudioBuffer: MP3 not supported");
							}
						}
						else {

							if (debugLog) {
	                            OBDERELLoggerFactory.getLogger(null).debug("RTPDePacketizerMPEGTS.flushAudioBuffer: packet: " + timecode);
							}
														
							// A single-frame unit's fragments were collected in addToAudioBuffer
							// with the header already stripped, so only the timecode is set before
							// writing.
							audioWorkingPacket.setTimecode(timecode);
							audioWorkingPacket.write(audioRTPtrack, timecode);
						}
					
					}
				}
			}
			catch (Exception e) {
				if (logThrottle.doLog()) {
                    OBDERELLoggerFactory.getLogger(null).error("RTPDePacketizerMPEGTS.flushAudioBuffer[" + rtpTrack.getTrackId() + "]: " + e.ToString());
				}
			}
			
			// Resetting here lets the next data wait for a new PES start, because addToAudioBuffer
			// drops data while audioBufferSize is negative.
			audioBufferSize = -1;
			audioBufferPos = 0;
			audioWorkingPacket.clearFragments();
			audioIsMultiplePerPacket = 0;
			audioBuffer = null;
			audioNextContinuityCounter = -1;
			audioContinuityCounterGood = true;
		}
		
		/// <summary>
		/// Drops the unit when a declared size was not met, or, with dropIncompleteVideoFrames,
		/// when continuity broke. Otherwise it turns H.264 start codes into lengths, sends codec
		/// config once, and writes the frame. The reset at the end runs in every case.
		/// </summary>
		private void flushVideoBuffer(RTPTrack rtpTrack) {
			
			try {
				
				// A unit of size 0 (an unbounded PES, or an unaligned start) skips the size
				// comparison.
				if (((videoBufferSize > 0) &&
					(videoBufferPos != videoBufferSize)) ||
					(dropIncompleteVideoFrames && !videoContinuityCounterGood)
				) {
					
					if (logIncompleteVideoFrames) {
                        OBDERELLoggerFactory.getLogger(null).warn("RTPDePacketizerMPEGTS.flushVideoBuffer: Video frame incomplete, dropping[" + videoBufferPos + ":" + videoBufferSize + ":" + videoContinuityCounterGood + "]: " + videoTC.get());
					}
				}
				else {

					int timescale = rtpTrack.getTimescale();	// 90000
					long timecode = (long)Math.Round(videoTC.get() * 1000d / timescale);

					long offset = 0;
					// For example, PTS 93600 and DTS 90000 at timescale 90000 give timecode 1000
					// and offset 40.
					if (isVideoPTS && isVideoDTS) {
						long pts = (long)Math.Round(videoPTS.get() * 1000d / timescale);
						long dts = (long)Math.Round(videoDTS.get() * 1000d / timescale);
						timecode = dts;
						offset = pts - dts;
					}
					
					// Start codes are rewritten before the codec-config lookup below reads SPS and
					// PPS from the working packet.
					if (videoCodec == IVHost.CODEC_VIDEO_H264) {	// Fix H.264 packet sizes.
						this.h264StartCodeToNALLength(videoWorkingPacket);
					}
					
					// Until codec config is available, either stored on the track or built from
					// SPS and PPS found in this frame, videoFirstPacket stays true and frames are
					// not written.
					if (videoFirstPacket) {	// Deliver codec config packet
						
						byte[] videoCodecConfig = null;
						
						switch (videoCodec) {
						
							case IVHost.CODEC_VIDEO_H264:
							
								videoCodecConfig = videoRTPtrack.getCodecConfig();
								
								if (videoCodecConfig==null) {	// Probably not set yet ...
									RTPPacketCodecConfigInfo cf = videoWorkingPacket.getH264CodecConfigInfo(videoRTPtrack);
									if (cf != null) {
										
										byte[] profileLevel = rtpTrack.getProfileLevelIdBytes();
										videoCodecConfig = RTPUtils.formatH264CodecConfig(cf.sps, cf.ppss, profileLevel);
										
										if (debugLog) {
				                            OBDERELLoggerFactory.getLogger(null).debug("RTPDePacketizerMPEGTS.flushVideoBuffer: videoCodecConfig: " + DebugUtils.formatBytesShort(videoCodecConfig));
										}
									}
								}
								break;
						}
						
						if (videoCodecConfig!=null) {
							
							// Update media track codec config
							videoRTPtrack.setCodecConfig(videoCodecConfig);
							
							// Reset track metadata so new metadata gets sent with the updated codec config.
							rtpTrack.getStream().resetSentMetadataFlag();
							
							RTPUtils.writeCodecConfig(videoRTPtrack, videoCodec, timecode, videoCodecConfig);
							
							videoFirstPacket = false;
						}
					}
							
					if (!videoFirstPacket) {

						if(debugLog) {
                            OBDERELLoggerFactory.getLogger(null).debug("RTPDePacketizerMPEGTS.flushVideoBuffer: packet: " + timecode);
						}
						
						videoWorkingPacket.setTimecode(timecode);
						videoWorkingPacket.setTimeoffset(offset);

                        if (videoCodec == IVHost.CODEC_VIDEO_H264 && adjustBFrameTimecodes) {

							// Don't write timecodes out of order.
							if (videoAdjustBFramePacket != null) {
								// For example, with 100 last written, 140 held and a current frame
								// at 120, the held packet is written at (120 + 100) / 2 = 110 with
								// offset 30. Its composition time stays 140 and written timecodes
								// keep rising.
								long allowedTimecode = videoAdjustBFramePacket.getTimecode();
								
								if (timecode < allowedTimecode) {								
									
									long midpointTimecode = (timecode + lastAdjustBFrameTimecode) / 2;
									long offsetTimecode = allowedTimecode - midpointTimecode;
									
									videoAdjustBFramePacket.setTimecode(midpointTimecode); 	// Shift to an allowed forward in-between time
									videoAdjustBFramePacket.setTimeoffset(offsetTimecode); // Create new offset from that shift so decoding order is still linear.
								}
								
								// Overwrite last pushed timecode so we don't overstep on the next frame.
								lastAdjustBFrameTimecode = Math.Max(lastAdjustBFrameTimecode, videoAdjustBFramePacket.getTimecode());
								
								videoAdjustBFramePacket.write(videoRTPtrack, videoAdjustBFramePacket.getTimecode());
							}
										
							// The current frame is cloned and held until the next flush. The last
							// frame before input stops stays held.
							videoAdjustBFramePacket = videoWorkingPacket.clone();
						}
						else {
							bool fixH264AnnexB = true;
							// pkts is null here, so the working packet itself is written with its
							// millisecond timecode.
							videoWorkingPacket.setTimecodeMillis(timecode);

							List<RTPPacket> pkts = null;
							
							if (fixH264AnnexB) {
								if (pkts != null) {
									foreach (RTPPacket pkt in pkts) {
										pkt.setFixH264WrappingProblems(false);
										pkt.write(videoRTPtrack, pkt.getTimecodeMillis());		
									}
								}
								else {
									videoWorkingPacket.setFixH264WrappingProblems(false);
									videoWorkingPacket.write(videoRTPtrack, videoWorkingPacket.getTimecodeMillis());
								}
							}
						}
					}
				}
			
			} catch (Exception e) {
				if (logThrottle.doLog()) {
                    OBDERELLoggerFactory.getLogger(null).error("RTPDePacketizerMPEGTS.flushVideoBuffer[" + rtpTrack.getTrackId() + "]: " + e.ToString());
				}
			}
			
			// Flush/reset
			videoBufferSize = -1;
			videoBufferPos = 0;
			videoStartCodes = 0;
			videoWorkingPacket.clearFragments();
			videoPendingFragment.clear();
			videoNALSizeFragment = null;
			videoInNALUnit = false;
			videoNALSize = 0;
			videoTempChunks.Clear();	// Should be 0 length anyway.
			videoTempChunkLen = 0;
			
			videoNextContinuityCounter = -1;
			videoContinuityCounterGood = true;
		}

		/// <summary>
		/// Opens an audio unit of packetLen payload bytes. For AAC, 7 header bytes are marked for
		/// stripping; addToAudioBuffer raises this to 9 when the first header shows a CRC.
		/// </summary>
		private void startAudioBuffer(RTPTrack rtpTrack, int packetLen, long pts, long dts) {
			
			audioBufferSize = packetLen;
			audioBufferPos = 0;
			audioBytesToSkip = (audioCodec == IVHost.CODEC_AUDIO_AAC ? 7 : 0);
			audioWorkingPacket.clearFragments();
			// DTS is preferred over PTS. When a PES carries neither, -1 is passed.
			audioTC.set(dts >= 0 ? dts : pts);
			audioIsMultiplePerPacket = 0;
			audioBuffer = null;
		}
		
		/// <summary>
		/// Adds a joined PES's length. A 0 adds nothing, so a unit that started unbounded stays
		/// unbounded.
		/// </summary>
		private void extendVideoBuffer(RTPTrack rtpTrack, int packetLen) {
			videoBufferSize += packetLen;
		}

		/// <summary>
		/// Unlike audio, a start with neither PTS nor DTS keeps the previous videoTC.
		/// </summary>
		private void startVideoBuffer(RTPTrack rtpTrack, int packetLen, long pts, long dts) {
			
			videoBufferSize = packetLen;
			videoBufferPos = 0;
			videoWorkingPacket.clearFragments();
			videoStartCodes = 0;
			
			if (dts >= 0 || pts >= 0)
				videoTC.set(dts >= 0 ? dts : pts);
			
			isVideoPTS = false;
			if (pts >= 0) {
				videoPTS.set(pts);
				isVideoPTS = true;
			}

			isVideoDTS = false;
			if (dts >= 0) {
				videoDTS.set(dts);
				isVideoDTS = true;
			}

			videoPendingFragment.clear();
			videoNALSizeFragment = null;
			videoInNALUnit = false;
			videoNALSize = 0;
			videoTempChunks.Clear();	// Should be 0 length anyway.
			videoTempChunkLen = 0;
		}
		
		/// <summary>
		/// The continuity check runs for any counter of 0 or more, even when the data is then
		/// dropped. Data is dropped with no track, with no open unit, or when it would pass the PES
		/// length.
		/// </summary>
		private void addToAudioBuffer(RTPTrack rtpTrack, int continuityCounter, byte[] bytes, int offset, int len) {
			
			if (continuityCounter >= 0) {
				if (audioNextContinuityCounter >= 0) {
					// The expected value grows without wrapping and is reduced modulo 16 when
					// compared. After counter 15 it is 16, which matches an incoming 0.
					if ((audioNextContinuityCounter % (0xf+1)) != continuityCounter) {
						audioContinuityCounterGood = false;
					}
					audioNextContinuityCounter++;
				}
				else {
					audioNextContinuityCounter = continuityCounter + 1;
					audioContinuityCounterGood = true;
				}
			}

			// No track, just track data ... should not happen.
			if (audioRTPtrack == null) {
				return;
			}

			// No start state, no PAT, no PMT, no PES params, no PTS/DTS, etc.
			if (audioBufferSize < 0) {
				// For example, with size 500 and pos 368, a 184-byte chunk would reach 552, so it
				// is ignored and the unit does not reach its size.
				return;
			}
			
			// No more bytes than guided by PES header
			if (audioBufferPos + len > audioBufferSize) {
				return;
			}
			
			int n = len;
			int o = offset;

			//
			// Detection logic
			// 
			if (audioIsAligned) {
				
				if (audioCodec == IVHost.CODEC_AUDIO_AAC) {
					
					bool doSignalCodec = false;
					
					AACFrame frame = null;
					
					// AAC, 7/9 bytes of the ADTS header, we rely on the source to be framed correctly.
					if (audioBufferPos == 0 && n >= 7) {
						
						// Only the first chunk of a unit is probed for an ADTS header.
						frame = AACUtils.decodeFrame(bytes, o);
						
						if (audioCodecStreamRate >= 0) {
							doSignalCodec = !AACUtils.compareFrameParams(bytes, o, audioCodecStreamRate, audioCodecChannels);
						}
						else {
							doSignalCodec = true;
						}

						audioBytesToSkip = 7;
						
						if (frame != null) {
							audioBytesToSkip += frame.isErrorBitsAbsent() ? 0 : 2;
						}
					}
					
					// The choice is made once per unit: 1 when the PES length is larger than the
					// first frame, meaning more frames follow.
					if (audioIsMultiplePerPacket==0 && frame != null) {
						audioIsMultiplePerPacket = audioBufferSize > frame.getSize() ? 1 : -1;
					}

					if (doSignalCodec && frame != null) {
						
						audioCodecStreamRate = frame.getRateIndex();
						audioCodecChannels = frame.getChannelIndex();
						
						byte[] codecConfig = new byte[2];
						AACUtils.encodeAACCodecConfig(frame, codecConfig, 0);
						
						audioRTPtrack.setCodecConfig(codecConfig);
						
						rtpTrack.getStream().resetSentMetadataFlag();
						
						audioSendCodeConfig = true;
					}
				}
			}
			
			// Buffered: not aligned or multiple frames per PES packet.
			if (!audioIsAligned || audioIsMultiplePerPacket > 0) {
				
				// Adjusting for the left-over buffer appended to the start of the buffer.
				int lo = (audioBufferLeftover != null ? audioBufferLeftover.Length : 0);
				
				// Allocated once per unit, sized to the PES length plus the leftover that
				// flushAudioBuffer copies into the front.
				if (audioBuffer == null) {
					audioBuffer = new byte[audioBufferSize + lo];
				}
				try {
					System.Array.Copy(bytes, offset, audioBuffer, lo + audioBufferPos, len); } catch (Exception e) { }
			}
			else {
				
				// Single-frame path: the header is stripped even when it spans several chunks, and
				// the remaining bytes become fragments of the working packet.
				if (audioBytesToSkip > 0) {

					if (audioBytesToSkip <= n) {
						n -= audioBytesToSkip;
						o += audioBytesToSkip;
						audioBytesToSkip = 0;
					}
					else {
						audioBytesToSkip -= n;
						o += n;
						n = 0;
					}
				}
				
				if (n > 0) {
					RTPPacketFragment fragment = new RTPPacketFragment(bytes, o, n);
					audioWorkingPacket.addFragment(fragment);
				}
			}
			
			audioBufferPos += len;
			
			// Reaching the PES length flushes at once, so the unit is written without waiting for
			// the next PES start.
			if (audioBufferPos == audioBufferSize) {
				flushAudioBuffer(rtpTrack);
			}
		}

		private void addToVideoBuffer(RTPTrack rtpTrack, int continuityCounter, byte[] bytes, int offset, int len) {
			addToVideoBuffer(rtpTrack, continuityCounter, bytes, offset, len, false);
		}

		/// <summary>
		/// Rewrites each Annex B start code in the packet's fragments into a 4-byte NAL length.
		/// Each length is filled in once the next start code, or the end, is found, using n as the
		/// running byte count across fragments. For example, 00 00 00 01 followed by 5 NAL bytes
		/// gives a length of 5.
		/// </summary>
		private void h264StartCodeToNALLength(RTPPacket rtpPacket) {
			
			int n = 0;
			
			int lastPos = -1;
			int lastChk = -1;
			int lastNPos = -1;
			byte[] lastNBuf = null;
			
			IList<RTPPacketFragment> fg = rtpPacket.getFragments();
			foreach(RTPPacketFragment fragment in fg) {
				
				byte[] bytes = fragment.getBuffer();
				int offset = fragment.getOffset();
				int len = fragment.getLen();
				
				bool changed = false;
				
				// Stepping by 3 still lands on one byte of any 00 00 01. The inner loop then steps
				// back up to two bytes to find where the code begins.
				for (int i=0; i<len; i+=3) {
					if ((bytes[offset+i] & 0xff) <= 1) {
						bool fnd = false;
						bool slip = false;
						int taken = 0;
						int start = i;
						while (true) {
							
							if ((bytes[offset+i] & 0xff) > 1) {
								break;
							}
							
							if (i < (len-2)) {
								if (bytes[offset+i+0] == 0x00 && bytes[offset+i+1] == 0x00 && bytes[offset+i+2] == 0x01) {
									fnd = true;
									break;
								}
							}
							
							taken ++;
							
							if (taken > 2) {
								break;
							}
							
							if (i > 0) {
								i--;
							} else {
								break;
							}
						}
						
						if (!fnd) {
							i = start;
						} else {
							
							// A zero before 00 00 01 makes a four-byte code, so the length can be
							// written over it in place.
							if (i > 0 && bytes[offset+i-1] == 0) {
								i--;
								slip = true;
							}

							// The previous NAL ends here. Its length is the distance from just
							// after its 4-byte field to this code.
							if (lastPos >= 0) {
								BufferUtils.intToByteArray((n + i) - (lastPos+lastChk) - 4, lastNBuf, lastNPos+lastChk, 4);
							}
							
							if (!slip) {
								// A three-byte code gets a zero inserted in a copy of the
								// fragment, so len grows by 1 and the 4-byte field fits.
								int l = len + 1;
								byte[] c = new byte[l];
								
								int o = 0;
								if (i > 0) {
									try {
										System.Array.Copy(bytes, offset, c, o, i); } catch (Exception e) { }
									o += i;
								}
								c[o] = 0; o++;
								try {
									System.Array.Copy(bytes, offset+i, c, o, len-i); } catch (Exception e) { }
								o += (len-i);
							
								bytes = c;
								offset = 0;
								len = l;
								changed = true;
							}
							
							// Records where this NAL's length field lives, so that the next code
							// or the end can fill it in.
							lastPos = n;
							lastChk = i;
							lastNPos = offset;
							lastNBuf = bytes;
							// Together with the loop's +3, this moves i past the start code.
							i += 2;
						}
					}
				}

				if (changed) {
					fragment.setBuffer(bytes);
					fragment.setOffset(offset);
					fragment.setLen(len);
				}
				n += len;
			}
			
			// The last NAL's length runs to the end of the packet.
			if (lastPos >= 0) {
				BufferUtils.intToByteArray(n - (lastPos+lastChk) - 4, lastNBuf, lastNPos+lastChk, 4);
			}

			// The packet size includes any zero bytes inserted above.
			rtpPacket.setSize(n);
		}
		
		/// <summary>
		/// Appends a chunk of video payload to the working packet. videoBufferPos counts every
		/// chunk, and flushVideoBuffer compares it with the declared size.
		/// </summary>
		private void addToVideoBuffer(RTPTrack rtpTrack, int continuityCounter, byte[] bytes, int offset, int len, bool doFlush) {
			
			if (continuityCounter >= 0) {
				if (videoNextContinuityCounter >= 0) {
					if ((videoNextContinuityCounter % (0xf+1)) != continuityCounter) {
						videoContinuityCounterGood = false;
					}
					videoNextContinuityCounter++;
				}
				else {
					videoNextContinuityCounter = continuityCounter + 1;
					videoContinuityCounterGood = true;
				}
			}

			// When the last fragment ends in a 0 or 1 byte, the new bytes are copied onto it so
			// that a start code split between chunks stays contiguous for
			// h264StartCodeToNALLength.
			RTPPacketFragment lastFragment = videoWorkingPacket.getLastFragment();
			if (lastFragment != null) {
				byte[] b = lastFragment.getBuffer();
				int l = lastFragment.getLen();
				int o = lastFragment.getOffset();
				if (l > 0 && (b[o+l-1] & 0xff) <= 1) { // Possible start code split across chunks: append to the last fragment.
					
					byte[] buf = new byte[l+len];
					int po = 0;
					try {
						System.Array.Copy(b, o, buf, po, l); } catch (Exception e) { }
					po += l;
					try {
						System.Array.Copy(bytes, offset, buf, po, len); } catch (Exception e) { }
					po += len;
					
					lastFragment.setBuffer(buf);
					lastFragment.setOffset(0);
					lastFragment.setLen(po);
					videoBufferPos += len;
					videoWorkingPacket.incSize(len);
					return;
				}
			}
				
			// Otherwise the chunk becomes a new fragment over the caller's buffer.
			RTPPacketFragment fragment = new RTPPacketFragment(bytes, offset, len);
			videoWorkingPacket.addFragment(fragment);
			videoBufferPos += len;
		}
	}
}
