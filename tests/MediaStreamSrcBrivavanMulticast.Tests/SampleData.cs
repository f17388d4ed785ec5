using System;
using System.Collections.Generic;
using System.IO;
using MediaStreamSrcBrivavanMulticast.Model;

namespace MediaStreamSrcBrivavanMulticast.Tests
{
    /// <summary>
    /// Data/sample.ts and what the tests cut out of it.
    /// </summary>
    public static class SampleData
    {
        public const int TS = 188;

        public static byte[] Bytes()
        {
            return File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "sample.ts"));
        }

        /// <summary>
        /// The first NAL unit of the given type behind a start code in the raw file, up to the
        /// next start code.
        /// </summary>
        public static byte[] NalUnit(int nalUnitType)
        {
            byte[] bytes = Bytes();
            for (int i = 0; i + 3 < bytes.Length; i++)
            {
                if (bytes[i] == 0 && bytes[i + 1] == 0 && bytes[i + 2] == 1 && (bytes[i + 3] & 0x1f) == nalUnitType)
                {
                    int end = i + 3;
                    while (!(bytes[end] == 0 && bytes[end + 1] == 0 && (bytes[end + 2] <= 1)))
                    {
                        end++;
                    }
                    return Slice(bytes, i + 3, end - i - 3);
                }
            }
            return null;
        }

        /// <summary>
        /// The sample's AVC decoder setup record, as the demultiplexer builds it.
        /// </summary>
        public static byte[] Avcc()
        {
            return RTPUtils.formatH264CodecConfig(NalUnit(7), new List<byte[]> { NalUnit(8) }, null);
        }

        /// <summary>
        /// The file, or other TS bytes, cut into datagrams of seven TS packets, as a sender would
        /// send it.
        /// </summary>
        public static List<byte[]> Datagrams(byte[] bytes = null)
        {
            bytes = bytes ?? Bytes();
            List<byte[]> datagrams = new List<byte[]>();
            for (int i = 0; i < bytes.Length; i += 7 * TS)
            {
                datagrams.Add(Slice(bytes, i, Math.Min(7 * TS, bytes.Length - i)));
            }
            return datagrams;
        }

        public static byte[] Slice(byte[] bytes, int offset, int len)
        {
            byte[] slice = new byte[len];
            Array.Copy(bytes, offset, slice, 0, len);
            return slice;
        }

        public static byte[] Hex(string hex)
        {
            return Convert.FromHexString(hex);
        }
    }
}
