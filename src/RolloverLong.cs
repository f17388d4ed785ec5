namespace MediaStreamSrcBrivavanMulticast.Model
{
	/// <summary>
	/// This object takes a rolling number and tracks the number of rollovers.
	/// 
	/// For instance if you are using a random number of a certain bit length and it rolls over that bit length
	/// 
	/// this class will track the levels of rollover and provide a true number of the number of values.
	/// </summary>
	public class RolloverLong
	{
		private int bits;

		private long upperlevel;
		private long lowerlevel;
		private long mask;

		private long value;
		private long baseVal;

		private int section = 1;

		/// <summary>
		/// Extends a counter of the given number of bits. upperlevel is half the range and
		/// lowerlevel is 2^(bits/2). Example with bits 16: upper 32768, lower 256, mask 65535.
		/// </summary>
		public RolloverLong(int bits)
		{
			this.bits = bits;

			upperlevel = (1L << (bits - 1));
			lowerlevel = (1L << (bits / 2));
			mask = (1L << bits) - 1;
		}

		public long get()
		{
			return value;
		}

		public long setAbs(long val)
		{
			return set(val & mask);
		}

		/// <summary>
		/// Three sections. 1 is normal. 2 means the value has reached the upper half. 0 means it
		/// went from the upper half to below lowerlevel, so it has wrapped. baseVal grows only when
		/// a value in section 0 returns to [lowerlevel, upperlevel).
		/// </summary>
		public long set(long val)
		{
			switch (section)
			{
				case 0: //-
					if (val >= lowerlevel && val < upperlevel)
					{
						baseVal += (1L << bits);
						section = 1;
					}
					break;
				case 1: //0
					if (val >= upperlevel)
					{
						section = 2;
					}
					break;
				case 2: //+
					if (val < lowerlevel)
					{
						section = 0;
					}
					break;
			}

			switch (section)
			{
				case 0:
					if (val >= upperlevel)
					{
						value = baseVal + val;
					}
					else
					{
						// Until baseVal is raised, low values that have just wrapped are shifted
						// up by one full range. Example with bits 16: 5 gives baseVal + 65541.
						value = baseVal + (1L << bits) + val;
					}
					break;
				case 1:
					value = baseVal + val;
					break;
				case 2:
					value = baseVal + val;
					break;
			}
			return value;
		}

		public string toString()
		{
			return "" + value;
		}
	}
}
