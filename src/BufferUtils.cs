/*
 * Converts between byte arrays and hex text, one-char-per-byte strings and integers, and searches
 * or compares byte arrays. Reads combine bytes most significant first unless isReverse is set, in
 * which case the range is read backward as little-endian. Writers fill a slot from its last byte
 * toward its first, which gives big-endian output unless reversed. Null or empty inputs to the
 * search helpers return -1 or a fixed boolean instead of throwing.
 */
using System;
namespace MediaStreamSrcBrivavanMulticast.Model
{
	public class BufferUtils
	{
		/// <summary>
		/// Lowercase digits indexed by nibble value.
		/// </summary>
		public static string[] hexadecimal = new string[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "a", "b", "c", "d", "e", "f" };

		public static string encodeHexString(byte[] bytes)
		{
			string encoded = "";
			for (int index = 0; index < bytes.Length; index++)
			{
				int leftNibble = (bytes[index] & 0x0f);
				int rightNibble = (bytes[index] & 0xf0) >> 4;

				// rightNibble holds the high four bits and is written first, so 0x3C encodes as
				// "3c".
				encoded += hexadecimal[rightNibble];
				encoded += hexadecimal[leftNibble];
			}
			return encoded;
		}

		public static string encodeHexString(byte[] bytes, int offset, int len)
		{
			string encoded = "";
			for (int index = 0; index < len; index++)
			{
				int leftNibble = (bytes[(offset + index)] & 0x0f);
				int rightNibble = (bytes[(offset + index)] & 0xf0) >> 4;

				encoded += hexadecimal[rightNibble];
				encoded += hexadecimal[leftNibble];
			}
			return encoded;
		}

		public static byte[] decodeHexString(string hexStr)
		{
			// A null string, or a pair that fails to parse, ends the loop through the catch. The
			// method then returns null if the failure came before allocation, otherwise the partly
			// filled array.
			byte[] buffer = null;
			try
			{
				// An odd-length string gets a leading zero, so "abc" is read as 0x0A, 0xBC.
				if ((hexStr.Length % 2) == 1)
				{
					hexStr = "0" + hexStr;
				}
				buffer = new byte[hexStr.Length / 2];
				int index = 0;
				int size = hexStr.Length;
				do
				{
					string tmpStr = CSharpUtils.javaSubString(hexStr, index, index + 2);
					buffer[index / 2] = (byte)((System.Convert.ToInt32(tmpStr, 16) & 0xff));
					index += 2;
				} while (index < size);
			}
			catch (System.Exception)
			{
			}
			return buffer;
		}

		public static string byteArrayToString(byte[] b)
		{
			return byteArrayToString(b, 0, b.Length);
		}

		public static string byteArrayToString(byte[] b, int offset, int count)
		{
			string str = null;
			try
			{
				char[] strBuf = new char[count];
				for (int index = 0; index < count; index++)
				{
					// Each byte becomes the char with the same code, 0 to 255. An out-of-range
					// index is caught and null is returned.
					strBuf[index] = (char)b[offset + index];
				}
				str = new string(strBuf);
			}
			catch (System.Exception)
			{
			}
			return str;
		}

		public static long byteArrayToLong(byte[] b)
		{
			long value = 0;
			// The first eight bytes form a big-endian value, so {0,0,0,0,0,0,1,0} gives 256.
			value |= (b[0] & 0xff);
			value <<= 8;
			value |= (b[1] & 0xff);
			value <<= 8;
			value |= (b[2] & 0xff);
			value <<= 8;
			value |= (b[3] & 0xff);
			value <<= 8;
			value |= (b[4] & 0xff);
			value <<= 8;
			value |= (b[5] & 0xff);
			value <<= 8;
			value |= (b[6] & 0xff);
			value <<= 8;
			value |= (b[7] & 0xff);
			return value;
		}

		public static long byteArrayToLong(byte[] b, int offset)
		{
			long value = 0;
			value |= (b[offset + 0] & 0xff);
			value <<= 8;
			value |= (b[offset + 1] & 0xff);
			value <<= 8;
			value |= (b[offset + 2] & 0xff);
			value <<= 8;
			value |= (b[offset + 3] & 0xff);
			value <<= 8;
			value |= (b[offset + 4] & 0xff);
			value <<= 8;
			value |= (b[offset + 5] & 0xff);
			value <<= 8;
			value |= (b[offset + 6] & 0xff);
			value <<= 8;
			value |= (b[offset + 7] & 0xff);
			return value;
		}

		public static long byteArrayToLong(byte[] b, int offset, int count)
		{
			return byteArrayToLong(b, offset, count, false);
		}

		public static long byteArrayToLong(byte[] b, int offset, int count, bool isReverse)
		{
			long retValue = 0;
			for (int index = 0; index < count; index++)
			{
				if (index > 0)
				{
					retValue <<= 8;
				}
				if (isReverse == true)
				{
					// Reversed order reads from the end of the range, so {0x01, 0x02} gives 0x0201
					// = 513 instead of 0x0102 = 258. With count above 8, the earliest bytes are
					// shifted out.
					retValue |= (b[offset + count - (index + 1)] & 0xff);
				}
				else
				{
					retValue |= (b[offset + index] & 0xff);
				}
			}
			return retValue;
		}

		public static int byteArrayToInt(byte[] b)
		{
			// The first byte lands in the sign bit, so {0xFF, 0xFF, 0xFF, 0xFE} gives -2.
			return b[0] << 24 | (b[1] & 0xff) << 16 | (b[2] & 0xff) << 8 | (b[3] & 0xff);
		}

		public static int byteArrayToInt(byte[] b, int offset)
		{
			return b[offset] << 24 | (b[offset + 1] & 0xff) << 16 | (b[offset + 2] & 0xff) << 8 | (b[offset + 3] & 0xff);
		}

		public static int byteArrayToInt(byte[] b, int offset, int count)
		{
			return byteArrayToInt(b, offset, count, false);
		}

		public static int byteArrayToInt(byte[] b, int offset, int count, bool isReverse)
		{
			int retValue = 0;
			for (int index = 0; index < count; index++)
			{
				if (index > 0)
				{
					retValue <<= 8;
				}
				if (isReverse == true)
				{
					retValue |= (b[offset + count - (index + 1)] & 0xff);
				}
				else
				{
					retValue |= (b[offset + index] & 0xff);
				}
			}
			return retValue;
		}

		public static int byteArrayToShort(byte[] b)
		{
			return byteArrayToShort(b, 0, 2, false);
		}

		public static int byteArrayToShort(byte[] b, int offset)
		{
			return byteArrayToShort(b, offset, 2, false);
		}

		public static int byteArrayToShort(byte[] b, int offset, int count)
		{
			return byteArrayToShort(b, offset, count, false);
		}

		public static int byteArrayToShort(byte[] b, int offset, int count, bool isReverse)
		{
			// The short accumulator keeps only the last two bytes, and the result is
			// sign-extended: {0xFF, 0xFE} gives -2, not 65534.
			short retValue = 0;
			for (int index = 0; index < count; index++)
			{
				if (index > 0)
				{
					retValue <<= 8;
				}
				if (isReverse == true)
				{
					retValue |= (byte)(b[offset + count - (index + 1)] & 0xff);
				}
				else
				{
					retValue |= (byte)(b[offset + index] & 0xff);
				}
			}
			return retValue;
		}

		public static byte[] intToByteArray(int value)
		{
			return intToByteArray(value, 4);
		}

		public static byte[] intToByteArray(int value, int size)
		{
			byte[] buf = new byte[size];
			for (int i = 0; i < Math.Min(size, 4); i++)
			{
				int index = (size - i) - 1;
				buf[index] = (byte)(value & (0xff));
				value >>= 8;
				// Stopping at zero is harmless because unfilled slots are already zero. A negative
				// value never shifts to zero, so all Math.Min(size, 4) bytes are written. Example:
				// 0x010203 with size 2 keeps {0x02, 0x03}.
				if (value == 0)
				{
					break;
				}
			}
			return buf;
		}

		public static void intToByteArray(int value, byte[] buffer, int offset, int size)
		{
			intToByteArray(value, buffer, offset, size, false);
		}

		public static void intToByteArray(int value, byte[] buffer, int offset, int size, bool isReverse)
		{
			for (int i = 0; i < Math.Min(size, 4); i++)
			{
				// Reversed order puts the low byte at offset, which gives little-endian. With size
				// above 4, only the first or last four slots are written, depending on order, and
				// the rest of buffer is left as is.
				int index = isReverse == true ? i : (size - (i + 1));
				buffer[offset + index] = (byte)(value & (0xff));
				value >>= 8;
			}
		}

		public static byte[] longToByteArray(long value)
		{
			return longToByteArray(value, 8);
		}

		public static byte[] longToByteArray(long value, int size)
		{
			var buf = new byte[size];
			for (int i = 0; i < Math.Min(size, 8); i++)
			{
				int index = (size - i) - 1;
				buf[index] = (byte)(value & 0xffL);
				value >>= 8;
				if (value == 0)
				{
					break;
				}
			}
			return buf;
		}

		public static void longToByteArray(long value, byte[] buffer, int offset, int size)
		{
			for (int i = 0; i < Math.Min(size, 8); i++)
			{
				int index = (size - i) - 1;
				buffer[offset + index] = (byte)(value & (0xffL));
				value >>= 8;
			}
		}

		public static void longToByteArray(long value, byte[] buffer, int offset, int size, bool isReverse)
		{
			for (int i = 0; i < Math.Min(size, 8); i++)
			{
				int index = isReverse == true ? i : (size - (i + 1));
				buffer[offset + index] = (byte)(value & (0xffL));
				value >>= 8;
			}
		}

		public static int indexOf(byte[] source, byte[] pattern)
		{
			if (source == null || pattern == null)
			{
				return -1;
			}
			int sourceLen = source.Length;
			int patternLen = pattern.Length;
			if (sourceLen == 0 || patternLen == 0)
			{
				return -1;
			}
			var first = pattern[0];
			// max is the last start position where the pattern still fits. A pattern longer than
			// source makes it negative, and the method returns -1.
			int max = sourceLen - patternLen;
			for (int i = 0; i <= max; i++)
			{
				/* Look for first character. */
				if (source[i] != first)
				{
					// Skips ahead to the next occurrence of the pattern's first byte. Example:
					// source {1,2,1,3} and pattern {1,3} fail at 0 and match at 2.
					while (++i <= max && source[i] != first)
					{
					}
				}
				/* Found first character, now look at the rest of the pattern */
				if (i <= max)
				{
					int j = i + 1;
					int end = j + patternLen - 1;
					for (int k = 1; j < end && source[j] == pattern[k]; j++, k++)
					{
					}

					if (j == end)
					{
						/* Found whole string. */
						return i;
					}
				}
			}
			return -1;
		}

		public static int indexOfDifferent(byte[] buffer1, byte[] buffer2)
		{
			if (buffer1 == null || buffer2 == null)
			{
				return -1;
			}
			int buffer1Len = buffer1.Length;
			int buffer2Len = buffer2.Length;
			int minLen = Math.Min(buffer1Len, buffer2Len);
			// Only the common prefix is compared, so arrays that differ only in length also return
			// -1.
			for (int i = 0; i < minLen; i++)
			{
				if (buffer1[i] != buffer2[i])
				{
					return i;
				}
			}
			return -1;
		}

		public static bool startsWith(byte[] source, byte[] pattern)
		{
			// A null or empty pattern counts as a prefix of anything, even a null source.
			if (pattern == null)
			{
				return true;
			}
			if (source == null)
			{
				return false;
			}
			int sourceLen = source.Length;
			int patternLen = pattern.Length;
			if (patternLen == 0)
			{
				return true;
			}
			if (sourceLen == 0)
			{
				return false;
			}
			if (patternLen > sourceLen)
			{
				return false;
			}
			for (int i = 0; i < patternLen; i++)
			{
				if (source[i] != pattern[i])
				{
					return false;
				}
			}
			return true;
		}
	}
}
