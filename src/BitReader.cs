/*
 * Reads a byte array as a most-significant-bit-first bit stream and decodes fixed-width integers,
 * two's-complement values and Exp-Golomb codes from it. currIndex, currByte and currBit mark the
 * position, and count tallies the bits consumed. peekInt saves and restores all four so that a
 * read can be undone.
 */
namespace MediaStreamSrcBrivavanMulticast.Model
{
	public class BitReader
	{
		private byte[] bytes;
		private int len;
		private int currByte;
		/// <summary>
		/// Starts one before the first byte with currBit at 8, so the first getBit loads a byte.
		/// The offset constructor starts at offset - 1 instead.
		/// </summary>
		private int currIndex = -1;
		private int currBit = 8;
		private int count;

		public BitReader(byte[] bytes)
		{
			this.bytes = bytes;
			this.len = this.bytes.Length;
		}

		public BitReader(byte[] bytes, int len)
		{
			this.bytes = bytes;
			this.len = len;
		}

		public BitReader(byte[] bytes, int offset, int len)
		{
			this.bytes = bytes;
			this.len = len;
			currIndex = offset - 1;
		}

		public int remaining()
		{
			if (currIndex == -1)
			{
				return len * 8;
			}
			// Example: with len 2, after 3 bits currIndex is 0 and currBit is 3, so this gives 5 +
			// 1 * 8 = 13.
			return (8 - currBit) + (((len - currIndex) - 1) * 8);
		}

		public int getCount()
		{
			return count;
		}

		public int getBit()
		{
			int bit = 0;
			if (currBit >= 8)
			{
				currIndex++;
				// Reads are bounded by the array length, not by len. Going past the end throws
				// IndexOutOfRangeException.
				currByte = bytes[currIndex];
				currBit = 0;
			}
			bit = ((currByte & 0x80) == 0x80) ? 1 : 0;
			count++;
			currBit++;
			currByte <<= 1;
			return bit;
		}

		public void skip()
		{
			getBit();
		}

		public void skip(int numberBits)
		{
			for (int i = 0; i < numberBits; i++)
			{
				getBit();
			}
		}

		public int peekInt(int numberBits)
		{
			int int_value = 0;
			int tmp_currIndex = currIndex;
			int tmp_currByte = currByte;
			int tmp_currBit = currBit;
			int tmp_count = count;
			for (int i = 0; i < numberBits; i++)
			{
				int_value <<= 1;
				int_value += getBit();
			}
			currIndex = tmp_currIndex;
			currByte = tmp_currByte;
			currBit = tmp_currBit;
			count = tmp_count;
			return int_value;
		}

		public int getInt(int numberBits)
		{
			int int_value = 0;
			for (int i = 0; i < numberBits; i++)
			{
				int_value <<= 1;
				int_value += getBit();
			}
			return int_value;
		}

		public long getLong(int numberBits)
		{
			long int_value = 0;

			for (int i = 0; i < numberBits; i++)
			{
				int_value <<= 1;
				int bit = getBit();
				int_value += bit;
			}
			return int_value;
		}

		public int getIntSigned(int numberBits)
		{
			int int_value = 0;
			for (int i = 0; i < numberBits; i++)
			{
				int_value <<= 1;
				int_value += getBit();
				// A leading 1 becomes -1, and later shifts sign-extend it: bits 110 give -1, then
				// -1, then -2.
				if (i == 0 && int_value == 1)
				{
					int_value = -1;
				}
			}
			return int_value;
		}

		public int readExpGolombSigned()
		{
			int codeNum = readExpGolomb();
			// Even codes map to zero or negatives and odd codes to positives: 3 gives 2 and 4
			// gives -2.
			if ((codeNum & 1) != 1)
			{
				return -(codeNum / 2);
			}
			return (codeNum + 1) / 2;
		}

		public int readExpGolomb()
		{
			int leadingZeroBits;
			// The loop test consumes the terminating 1 bit. Bits 00101 give two zeros, then getInt
			// reads 01, so the result is 3 + 1 = 4.
			for (leadingZeroBits = 0; getBit() == 0 && leadingZeroBits < 32; leadingZeroBits++)
			{
			}
			return (1 << leadingZeroBits) - 1 + getInt(leadingZeroBits);
		}
	}
}
