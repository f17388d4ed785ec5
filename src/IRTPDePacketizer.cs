/*
 * Declares a per-track packet handler that says which tracks it can handle, is set up with a
 * context and item, and is started and shut down per track. It takes RTP and RTCP byte ranges with
 * the sender's address.
 */
using System.Net;

namespace MediaStreamSrcBrivavanMulticast.Model
{
	public interface IRTPDePacketizer
	{

		bool canHandle(RTPTrack rtpTrack);

		void init(RTPContext rtpContext, RTPDePacketizerItem rtpDePacketizerItem);

		void startup(RTPTrack rtpTrack);

		void shutdown(RTPTrack rtpTrack);

		void handleRTPPacket(SocketAddress socketAddr, RTPTrack rtpTrack, byte[] bytes, int offset, int len);

		void handleRTCPPacket(SocketAddress socketAddr, RTPTrack rtpTrack, byte[] bytes, int offset, int len);

		void setProperties(OBDERELProperties properties);

		OBDERELProperties getProperties();

	}

}
