namespace MediaStreamSrcBrivavanMulticast.Model
{
	/// <summary>
	/// This class stores a RTP sequence that may exceed an integer.
	/// </summary>
	public class RTPSequence
	{
		private long seq = -1;
		private long lastSeq = -1;

		private object myLock = new object();

		/// <summary>
		/// Reads the 16-bit sequence at offset + 2 and extends it to a long. The first value gets
		/// 65536 added so that a packet arriving late later on does not go below zero.
		/// </summary>
		public void handleRTPPacket(RTPTrack track, byte[] bytes, int offset, int len)
		{
			lock (myLock)
			{
				long newSeq = BufferUtils.byteArrayToLong(bytes, offset + 2, 2);
				if (seq == -1)
				{
					seq = newSeq + 65536;
				}
				else
				{
					// The upper bits are kept from the last value. A jump of more than half the
					// range (0x8000) either way counts as a wrap forward or a late packet from
					// before the wrap. Example: last 0x1FFFF, new 0x0002 gives 0x20002.
					long upperBits = lastSeq & 0x7FFFFFFFFFFF0000L;
					long tmpSeq = upperBits + newSeq;
					if ((lastSeq - tmpSeq) > 0x8000)
					{
						//rollover.
						tmpSeq += 65536;
					}
					else
					{
						if ((tmpSeq - lastSeq) > 0x8000)
						{
							//late packet.
							tmpSeq -= 65536;
						}
					}
					seq = tmpSeq;
				}
				lastSeq = seq;
			}
		}

		public long longValue()
		{
			lock (myLock)
			{
				return seq;
			}
		}
	}
}
