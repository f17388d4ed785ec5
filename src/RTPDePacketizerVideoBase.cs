/*
 * Writes depacketized video packets to the track once RTCP time sync is ready. For H.264,
 * sendPacket builds the track's codec config from the packet's SPS and PPS. On the first written
 * packet it emits that config at the same converted timecode, before the media. Until sync is
 * ready it only triggers the throttled RTCP-missing warning. Any exception is logged and not
 * rethrown, so one bad packet does not stop the caller.
 */
namespace MediaStreamSrcBrivavanMulticast.Model {
	
	
	public abstract class RTPDePacketizerVideoBase : RTPDePacketizerBase {
		
		private const int H264_CODEC = 7;
		
		/// <summary>
		/// Cleared after the first packet written under sync, so the codec config is written only
		/// once per instance.
		/// </summary>
		protected bool isFirstPacket = true;
		
		/// <summary>
		/// Hides the base init instead of overriding it, so a call through a base-typed reference
		/// runs the base version.
		/// </summary>
		public new void init(RTPContext rtpContext, RTPDePacketizerItem rtpDePacketizerItem) {
			base.init(rtpContext, rtpDePacketizerItem);
		}
		
		protected bool isCodecConfigFunc(RTPTrack rtpTrack) {
			return false;
		}
		
		protected byte[] getCodecConfig(RTPTrack rtpTrack) {
			return null;
		}
		
		protected void sendPacket(RTPTrack rtpTrack, RTPPacket packet, bool isPartial) {
			try {
				int ts = rtpTrack.getTimescale();
				bool isConfigFunc = isCodecConfigFunc(rtpTrack);
				bool syncReady = rtcpHandler.isTimeSyncReady(rtpTrack, packet.getTimecode());
				if (((packet.getCodec() == H264_CODEC) 
							&& (isConfigFunc == false))) {
					RTPPacketCodecConfigInfo configInfoH264 = packet.getH264CodecConfigInfo(rtpTrack);
					if ((configInfoH264 != null)) {
						byte[] profileLevelIdBytes = rtpTrack.getProfileLevelIdBytes();
						byte[] codecConfig = RTPUtils.formatH264CodecConfig(configInfoH264.sps, configInfoH264.ppss, profileLevelIdBytes);
						rtpTrack.setCodecConfig(codecConfig);
						isConfigFunc = true;
					}
				}
				if ((syncReady == false)) {
					this.checkRTCPMissingWarning();
				}
				if (syncReady) {
					if (((packet.getCodec() == H264_CODEC) 
								&& (isConfigFunc == false))) 
					{
					}
					else {
						// Maps the RTP timestamp onto the synchronized timeline using the track
						// timescale.
						long ptimecode = rtcpHandler.convertTimeSyncTimecode(packet.getTimecode(), ts);
						if (isFirstPacket) {
							if ((packet.getCodec() == H264_CODEC)) {
								byte[] codecConfig = this.getCodecConfig(rtpTrack);
								if (debugLog) {
									OBDERELLoggerFactory.getLogger(null).debug((("RTPDePacketizerVideoBase.sendPacket: writeCodecConfig\n" 
													+ ((codecConfig == null) 
													? "null" 
													: DebugUtils.formatBytes(codecConfig))) 
													+ ""));
								}
								if ((codecConfig != null)) {
									RTPUtils.writeCodecConfig(rtpTrack, ptimecode, codecConfig);
								}
							}
							isFirstPacket = false;
						}
						if (debugLog) {
							packet.setDebugLog(true);
						}
						packet.write(rtpTrack, ptimecode, isPartial);
					}
				}
			}
			catch (System.Exception e) {
				OBDERELLoggerFactory.getLogger(null).error((("RTPDePacketizerVideoBase.sendPacket: " 
								+ e) 
								+ ""));
			}
		}
	}
}
