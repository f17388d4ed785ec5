/*
 * Provides shared helpers for RTP de-packetizers: reading the padding and extension bits of the
 * RTP header, publishing codec ids once, and a throttled warning while RTCP sync is missing. Call
 * setProperties before init, because init reads rtcpMissingWarningTime from the merged properties
 * and caches whether debug logging is on.
 */
namespace MediaStreamSrcBrivavanMulticast.Model {
	using System.Net;
	
	public abstract class RTPDePacketizerBase {
		
		private long ssrc = -1L;
		
		private bool isFirstRTPSSRCCheck = true;
		
		private bool doCheckRTPSSRC = true;
		
		private bool isFirstRTCPSSRCCheck = true;
		
		private bool doCheckRTCPSSRC = true;
		
		protected const string RTCPWAITING_WARNING = @"Waiting for RTCP packet. See docs for (Application.xml: RTP/AVSyncMethod and RTP/MaxRTCPWaitTime).";
		
		protected RTPContext rtpContext;
		
		protected RTPDePacketizerItem rtpDePacketizerItem;
		
		/// <summary>
		/// Milliseconds between repeated RTCP-waiting warnings; a value of zero or less turns the
		/// warning off.
		/// </summary>
		protected int rtcpMissingWarningTime = 6000;
		
		/// <summary>
		/// -1 means no check has run yet, so the first checkRTCPMissingWarning call only starts the
		/// clock.
		/// </summary>
		protected long lastRTCPCheckTime = -1L;
		
		protected OBDERELProperties properties = new OBDERELProperties();
		
		protected RTCPHandler rtcpHandler = new RTCPHandler();
		
		private bool reportedErrorRTP;
		
		private bool reportedErrorRTCP;
		
		protected bool debugLog;
		
		private string rtpIpAddress;
		
		private string rtcpIpAddress;
		
		protected bool setVideoCodecIdVal;
		
		protected bool setAudioCodecIdVal;
		
		/// <summary>
		/// The P bit (0x20 of the first header byte) marks padding, and the last byte gives the
		/// padding count. Example: len 100 ending in byte 4 returns 96. A count larger than len is
		/// clamped to 0.
		/// </summary>
		protected int removeRTPPadding(byte[] bytes, int offset, int len) {
			int newLen = len;
			bool pad = false;
			if ((len > 0)) {
				pad = ((((bytes[offset]) >> 5) 
							& 1) 
						== 1);
				if (pad) {
					int numPad = ((bytes[(offset + (len - 1))]) 
								& 255);
					newLen = (newLen - numPad);
					if ((newLen < 0)) {
						newLen = 0;
					}
				}
			}
			return newLen;
		}
		
		/// <summary>
		/// Publishes the codec id only on the first call for each instance; later calls are
		/// ignored, even with a different id.
		/// </summary>
		protected void setVideoCodecId(RTPTrack rtpTrack, int codecId) {
			if ((this.setVideoCodecIdVal == false)) {
				rtpTrack.setPublishVideoCodecId(codecId);
				this.setVideoCodecIdVal = true;
			}
		}
		
		protected void setAudioCodecId(RTPTrack rtpTrack, int codecId) {
			if ((this.setAudioCodecIdVal == false)) {
				rtpTrack.setPublishAudioCodecId(codecId);
				this.setAudioCodecIdVal = true;
			}
		}
		
		/// <summary>
		/// Merges the given entries into the existing property set rather than replacing it.
		/// </summary>
		public void setProperties(OBDERELProperties properties) {
			this.properties.putAll(properties);
		}
		
		public OBDERELProperties getProperties() {
			return this.properties;
		}
		
		public void init(RTPContext rtpContext, RTPDePacketizerItem rtpDePacketizerItem) {
			this.rtpContext = rtpContext;
			this.rtpDePacketizerItem = rtpDePacketizerItem;
			rtcpMissingWarningTime = properties.getPropertyInt("rtcpMissingWarningTime", rtcpMissingWarningTime);
			initDebugLog();
		}
		
		protected void initDebugLog() {
			debugLog = OBDERELLoggerFactory.getLogger(null).isDebugEnabled();
		}
		
		public void checkRTCPMissingWarning() {
			if ((lastRTCPCheckTime == -1)) 
			{
				lastRTCPCheckTime = CSharpUtils.currentTimeMillis();
			}
			else {
				// The clock resets after each warning, so with the default 6000 ms the warning
				// repeats at most once every six seconds while sync is missing.
				if (((rtcpMissingWarningTime > 0) 
							&& ((CSharpUtils.currentTimeMillis() - lastRTCPCheckTime) 
							> rtcpMissingWarningTime))) {
					OBDERELLoggerFactory.getLogger(null).warn(RTCPWAITING_WARNING);
					lastRTCPCheckTime = CSharpUtils.currentTimeMillis();
				}
			}
		}
		
		public bool checkRTPSSRC(System.Net.SocketAddress socketAddr, RTPTrack rtpTrack, byte[] bytes, int offset, int len) {
			return true;
		}
		
		public bool checkRTCPSSRC(System.Net.SocketAddress socketAddr, RTPTrack rtpTrack, byte[] bytes, int offset, int len) {
			return true;
		}
		
		public void setupAppInstanceRTCPEventHandler(IRTPTimecodeProvider timecodeProvider, RTCPHandler rtcpHandler, RTPTrack rtpTrack) {
		}
		
		/// <summary>
		/// With the X bit (0x10) set, bytes 2-3 after the fixed header give the extension length in
		/// 32-bit words, plus one word for the extension header itself. Example: a 12-byte header
		/// and a length of 2 give 12 + 3*4 = 24. A result that reaches len keeps the original size.
		/// </summary>
		public int skipRTPExtensions(byte[] bytes, int offset, int len, int inHeaderSize) {
			int headerSize = inHeaderSize;
			if (((((bytes[offset]) 
						>> 4) 
						& 1) == 1)) 
			{
				int hlExt = ((bytes[(offset + (headerSize + 2))]) 
							& 255);
				hlExt = (hlExt << 8);
				hlExt = (hlExt + ((bytes[(offset + (headerSize + 3))]) 
							& 255));
				headerSize = (headerSize + ((hlExt + 1) 
							* 4));
				if ((headerSize >= len)) {
					headerSize = inHeaderSize;
				}
			}
			return headerSize;
		}
	}
}
