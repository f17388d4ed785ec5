/*
 * Formats bytes as text for logs in three forms: a plain hex list, a hex dump of 16 bytes per row
 * with a character column, or a list of C# byte literals eight per line. Null data gives "<null
 * ptr>". Positions at or past the array end are skipped rather than read.
 */
using System.Text;

namespace MediaStreamSrcBrivavanMulticast.Model
{
	public class DebugUtils
	{
		public static string formatBytesShort(byte[] data)
		{
			if (data == null)
			{
				return "<null ptr>";
			}
			return formatBytesShort(data, 0, data.Length);
		}

		public static string formatBytesShort(byte[] data, int offset, int len)
		{
			if (data == null)
			{
				return "<null ptr>";
			}
			StringBuilder sb = new StringBuilder();
			// The hex forms stop after 20 * 1024 = 20480 bytes; formatBytesStruct has no such cap.
			if (len > 20 * 1024)
			{
				len = 20 * 1024;
			}
			for (int i = 0; i < len; i++)
			{
				if ((i + offset) < data.Length)
				{
					int value = 0xFF & data[i + offset];
					string valueStr = toTwoDigitHex(value);
					sb.Append(valueStr + " ");
				}
			}
			return sb.ToString();
		}

		public static string formatBytes(byte[] data)
		{
			if (data == null)
			{
				return "<null ptr>";
			}
			return formatBytes(data, 0, data.Length);
		}

		public static string formatBytes(byte[] data, bool showIndex)
		{
			if (data == null)
			{
				return "<null ptr>";
			}
			return formatBytes(data, 0, data.Length, showIndex);
		}

		public static string formatBytes(byte[] data, int offset, int len)
		{
			if (data == null)
			{
				return "<null ptr>";
			}
			return formatBytes(data, offset, len, false);
		}

		public static string formatBytes(byte[] data, int offset, int len, bool showIndex)
		{
			if (data == null)
			{
				return "<null ptr>";
			}
			StringBuilder sb = new StringBuilder();
			StringBuilder astr = new StringBuilder();
			int count = 0;
			if (len > 20 * 1024)
			{
				len = 20 * 1024;
			}
			for (int i = 0; i < len; i++)
			{
				if ((i + offset) < data.Length)
				{
					if (showIndex && (count % 16) == 0)
					{
						// Each 16-byte row starts with its position right-aligned in five columns,
						// such as "   32: ".
						sb.Append(string.Format("{0,5}: ", (i + offset)));
					}
					int value = 0xFF & data[i + offset];
					string valueStr = toTwoDigitHex(value);
					sb.Append(valueStr + " ");
					// Bytes below 32 show as a dot; others are cast to char as is.
					if (value < 32)
					{
						astr.Append(".");
					}
					else
					{
						astr.Append((char)data[i + offset]);
					}
					count++;
					// Every 16 bytes ends a row with the character column. At 8 bytes, an extra
					// gap splits both columns.
					if ((count % 16) == 0)
					{
						sb.Append(" " + astr.ToString() + "\n");
						astr.Length = 0;
					}
					else if ((count % 8) == 0)
					{
						sb.Append("  ");
						astr.Append(" ");
					}
				}
			}
			// A short last row still gets its characters; otherwise the output just ends with a
			// newline.
			if (astr.Length > 0)
			{
				sb.Append(" " + astr.ToString() + "\n");
			}
			else
			{
				sb.Append("\n");
			}
			return sb.ToString();
		}

		public static string formatBytesStruct(byte[] data)
		{
			if (data == null)
			{
				return "<null ptr>";
			}
			return formatBytesStruct(data, 0, data.Length);
		}

		public static string formatBytesStruct(byte[] data, int offset, int len)
		{
			if (data == null)
			{
				return "<null ptr>";
			}
			StringBuilder sb = new StringBuilder();
			StringBuilder astr = new StringBuilder();
			int count = 0;
			for (int i = 0; i < len; i++)
			{
				if ((i + offset) < data.Length)
				{
					int value = 0xFF & data[i + offset];
					string valueStr = toTwoDigitHex(value);
					// Each byte is written like "(byte)0x0A, ", with a newline after every eighth
					// byte.
					sb.Append("(byte)0x" + valueStr + ", ");
					count++;
					if ((count % 8) == 0)
					{
						sb.Append("\n");
					}
				}
			}
			if (astr.Length > 0)
			{
				sb.Append(" " + astr.ToString() + "\n");
			}
			else
			{
				sb.Append("\n");
			}
			return sb.ToString();
		}

		private static string toTwoDigitHex(int i)
		{
			// {0:X} gives uppercase hex without padding, so 10 becomes "A" and is then padded to
			// "0A".
			string str = string.Format("{0:X}", i);
			if (str.Length < 2)
			{
				str = "0" + str;
			}
			return str;
		}
	}
}
