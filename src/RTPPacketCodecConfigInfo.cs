/*
 * Holds an sps byte array and a ppss list, both initially null.
 */
using System.Collections.Generic;

namespace MediaStreamSrcBrivavanMulticast.Model
{
	public class RTPPacketCodecConfigInfo
	{
		public byte[] sps = null;
		public IList<byte[]> ppss = null;
	}
}
