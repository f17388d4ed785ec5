using System.Collections.Generic;
using MediaStreamSrcBrivavanMulticast.Model;
using Xunit;

namespace MediaStreamSrcBrivavanMulticast.Tests
{
    public class H264Tests
    {
        // SPS and PPS of the same recipe with -profile:v high: chroma format, bit depths and
        // scaling flag come before the fields of a baseline SPS, and 00 00 03 sits inside.
        private const string HighSps = "6764000aacd947279ef011000003000100000300320f122596";
        private const string HighPps = "68ebecb22c";

        [Fact]
        public void DecodeAVCCReadsTheSampleSps()
        {
            H264CodecConfigInfo info = H264Utils.decodeAVCC(SampleData.Avcc());

            Assert.Equal(100, info.getFrameWidth());
            Assert.Equal(60, info.getFrameHeight());
            Assert.Equal(7, info.mbWidth);
            Assert.Equal(4, info.mbHeight);
            Assert.Equal(12, info.cropRight);
            Assert.Equal(4, info.cropBottom);
            Assert.Equal(66, info.getProfile());
            Assert.Equal(11, info.getLevel());
            Assert.Equal(25.0, info.getFrameRate());
            Assert.Equal("{H264CodecConfigInfo: codec:H264, profile:Baseline, level:1.1, frameSize:100x60, displaySize:100x60, frameRate:25, PAR:1:1, crop: l:0 r:12 t:0 b:4}", info.toString());
        }

        [Fact]
        public void BreakApartAVCCUndoesFormatH264CodecConfig()
        {
            byte[] sps = SampleData.NalUnit(7);
            byte[] pps = SampleData.NalUnit(8);
            byte[] avcc = RTPUtils.formatH264CodecConfig(sps, new List<byte[]> { pps, new byte[] { 0x68, 1 } }, new byte[] { 0x42, 0xc0, 0x0b });
            byte[] framed = new byte[avcc.Length + 3];
            avcc.CopyTo(framed, 2);

            H264CodecConfigParts parts = H264Utils.breakApartAVCC(framed, 2, avcc.Length);

            Assert.Equal(sps, parts.sps);
            Assert.Equal(2, parts.ppss.Count);
            Assert.Equal(pps, parts.ppss[0]);
            Assert.Equal("42c00b", parts.getProfileLevelIdStr());
            Assert.Equal("00000001" + Hex(sps) + "00000001" + Hex(pps) + "000000016801", Hex(H264Utils.configPartsToSmoothPrivateData(parts)));
        }

        [Fact]
        public void CutShortRecordGivesNull()
        {
            byte[] avcc = SampleData.Avcc();

            Assert.Null(H264Utils.breakApartAVCC(avcc, 0, avcc.Length - 1));
            Assert.Null(H264Utils.decodeAVCC(SampleData.Slice(avcc, 0, 12)));
            Assert.Null(H264Utils.configPartsToSmoothPrivateData(new H264CodecConfigParts()));
            // A record whose SPS ends before its fields do.
            Assert.Null(H264Utils.decodeAVCC(RTPUtils.formatH264CodecConfig(SampleData.Hex("6742c00b"), new List<byte[]>(), null)));
        }

        [Fact]
        public void DecodeAVCCSkipsHighProfileFields()
        {
            byte[] avcc = RTPUtils.formatH264CodecConfig(SampleData.Hex(HighSps), new List<byte[]> { SampleData.Hex(HighPps) }, null);

            H264CodecConfigInfo info = H264Utils.decodeAVCC(avcc);

            Assert.Equal(1, info.chromaFormatIDC);
            Assert.Equal(100, info.width);
            Assert.Equal(60, info.height);
            Assert.Equal("High", H264Utils.profileIDCToString(info.profileIDC));
            Assert.Equal(25.0, info.frameRate);
        }

        [Fact]
        public void ProfileAndLevelNames()
        {
            Assert.Equal("Main", H264Utils.profileIDCToString(77));
            Assert.Equal("High444", H264Utils.profileIDCToString(244));
            Assert.Equal("Unknown[1]", H264Utils.profileIDCToString(1));
            Assert.Equal("1b", H264Utils.levelIDCToString(9));
            Assert.Equal("1", H264Utils.levelIDCToString(10));
            Assert.Equal("3.1", H264Utils.levelIDCToString(31));
        }

        private static string Hex(byte[] bytes)
        {
            return BufferUtils.encodeHexString(bytes);
        }
    }
}
