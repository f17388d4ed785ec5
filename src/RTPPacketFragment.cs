namespace MediaStreamSrcBrivavanMulticast.Model
{
	/// <summary>
	/// This class allows the porter to add a fragment to an RTP packet.<br><br>
	/// 
	/// Note that there are no bounds checks.
	/// 
	/// </summary>
	public class RTPPacketFragment
	{
		/// <summary>
		/// Nothing is copied: the fragment refers to the caller's array, and offset + len are not
		/// checked against its length.
		/// </summary>
		public byte[] buffer;
		public int offset;
		public int len;

		public RTPPacketFragment(byte[] buffer, int offset, int len)
		{
			this.buffer = buffer;
			this.offset = offset;
			this.len = len;
		}

		/// <summary>
		/// buffer must not be null.
		/// </summary>
		public RTPPacketFragment(byte[] buffer)
		{
			this.buffer = buffer;
			this.offset = 0;
			this.len = buffer.Length;
		}

		public RTPPacketFragment()
		{

		}

		/// <returns> The size in bytes of this fragment. </returns>
		public int size()
		{
			return this.len;
		}

		public byte[] getBuffer()
		{
			return buffer;
		}

		public void setBuffer(byte[] buffer)
		{
			this.buffer = buffer;
		}

		public int getOffset()
		{
			return offset;
		}

		public void setOffset(int offset)
		{
			this.offset = offset;
		}

		public int getLen()
		{
			return len;
		}

		public void setLen(int len)
		{
			this.len = len;
		}
	}
}
