/*
 * Checks the H.264 helpers. These parse an AVCC record and its SPS into frame size, profile, level
 * and frame rate, and split and rebuild AVCC records. They rewrite start codes in an RTPPacket as
 * 4-byte lengths, take SPS and PPS from a packet or from the track, and spot key frames behind an
 * access unit delimiter. Packet splits its bytes into two fragments at byte 2, so every rewrite
 * has to cross a fragment boundary. Short or missing input is expected to give null rather than
 * throw.
 */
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

            // Width is 7 macroblocks × 16 = 112 less a right crop of 12, giving 100. Height is 4 ×
            // 16 = 64 less a bottom crop of 4, giving 60.
            Assert.Equal(100, info.getFrameWidth());
            Assert.Equal(60, info.getFrameHeight());
            Assert.Equal(7, info.mbWidth);
            Assert.Equal(4, info.mbHeight);
            Assert.Equal(12, info.cropRight);
            Assert.Equal(4, info.cropBottom);
            // Profile 66 prints as Baseline and level 11 as 1.1, as the toString below shows.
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
            // Two PPSs go in, the second being the two-byte unit 68 01, together with the
            // profile-level bytes 42 c0 0b.
            byte[] avcc = RTPUtils.formatH264CodecConfig(sps, new List<byte[]> { pps, new byte[] { 0x68, 1 } }, new byte[] { 0x42, 0xc0, 0x0b });
            // The record is copied to offset 2 of a buffer 3 bytes longer, so breakApartAVCC must
            // honour both the offset and the length.
            byte[] framed = new byte[avcc.Length + 3];
            avcc.CopyTo(framed, 2);

            H264CodecConfigParts parts = H264Utils.breakApartAVCC(framed, 2, avcc.Length);

            Assert.Equal(sps, parts.sps);
            Assert.Equal(2, parts.ppss.Count);
            Assert.Equal(pps, parts.ppss[0]);
            Assert.Equal("42c00b", parts.getProfileLevelIdStr());
            // Smooth private data puts each unit behind a 00000001 start code, the SPS first and
            // then the PPSs in order.
            Assert.Equal("00000001" + Hex(sps) + "00000001" + Hex(pps) + "000000016801", Hex(H264Utils.configPartsToSmoothPrivateData(parts)));
        }

        [Fact]
        public void CutShortRecordGivesNull()
        {
            byte[] avcc = SampleData.Avcc();

            // A record one byte short, a 12-byte prefix, and parts with no SPS each give null.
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

            // Chroma format 1 comes from the high-profile fields. Width, height and frame rate
            // still match the baseline sample, so the parser gets past the extra fields and the
            // escaped bytes.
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
            // Unknown profiles print their number in brackets.
            Assert.Equal("Unknown[1]", H264Utils.profileIDCToString(1));
            // Level 9 prints as 1b, and whole levels drop the fraction: 10 gives 1, while 31 gives
            // 3.1.
            Assert.Equal("1b", H264Utils.levelIDCToString(9));
            Assert.Equal("1", H264Utils.levelIDCToString(10));
            Assert.Equal("3.1", H264Utils.levelIDCToString(31));
        }

        [Fact]
        public void StartCodesBecomeLengths()
        {
            // Each 4-byte start code becomes the length of the unit that follows it: 09f0 is 2
            // bytes and 658884 is 3.
            RTPPacket longCodes = Packet("0000000109f0" + "00000001658884");
            longCodes.h264StartCodesToLengths();
            Assert.Equal("0000000209f0" + "00000003658884", Hex(longCodes.toArray()));

            // 3-byte codes grow into 4-byte lengths, so the 10-byte packet becomes 12 bytes, and
            // getSize reports the new size.
            RTPPacket shortCodes = Packet("00000109f0" + "0000016588");
            shortCodes.h264StartCodesToLengths();
            Assert.Equal("0000000209f0" + "000000026588", Hex(shortCodes.toArray()));
            Assert.Equal(12, shortCodes.getSize());

            // Bytes that do not begin with a start code are left alone, even though 000001 appears
            // later on.
            RTPPacket noCode = Packet("09f0000001");
            noCode.h264StartCodesToLengths();
            Assert.Equal("09f0000001", Hex(noCode.toArray()));
        }

        [Fact]
        public void CodecConfigInfoFromLengthPrefixedUnits()
        {
            string sps = Hex(SampleData.NalUnit(7));
            // Builds AUD, SPS, PPS 68ce and slice units, each behind a 4-byte length. The SPS
            // length is written as two hex digits after 000000, so it must be under 256 bytes.
            RTPPacket packet = Packet("0000000209f0" + "000000" + (sps.Length / 2).ToString("x2") + sps + "00000002" + "68ce" + "00000002" + "6588");

            RTPPacketCodecConfigInfo info = packet.getH264CodecConfigInfo(null);
            Assert.Equal(sps, Hex(info.sps));
            Assert.Equal("68ce", Hex(Assert.Single(info.ppss)));

            // A PPS alone takes the SPS of the track; without one there is no config.
            RTPTrack track = new RTPTrack("video");
            // With no SPS in the packet and no config on the track, there is no result.
            Assert.Null(Packet("0000000268ce").getH264CodecConfigInfo(track));
            track.setStream(new RTPStream());
            // The sample AVCC gives the track an SPS, which the PPS-only packet then uses.
            track.setCodecConfig(SampleData.Avcc());
            Assert.Equal(sps, Hex(Packet("0000000268ce").getH264CodecConfigInfo(track).sps));
            track.setCodecConfig(null);
            Assert.Null(Packet("0000000268ce").getH264CodecConfigInfo(track));
        }

        [Fact]
        public void DecodeAudFindsKeyFrames()
        {
            RTPPacket packet = new RTPPacket();

            // 0x65 is a unit of type 5 (0x65 & 0x1f), an IDR slice, so the frame is a key frame.
            Assert.True(packet.decodeAud(SampleData.Hex("09f0000001658884"), 0, 8).isKeyFrame);
            // A non-IDR slice: slice_type 7 is an I slice, 5 a P slice.
            Assert.True(packet.decodeAud(SampleData.Hex("09f000000141880000"), 0, 9).isKeyFrame);
            Assert.False(packet.decodeAud(SampleData.Hex("09f0000001419a0000"), 0, 9).isKeyFrame);
            // The SPS follows a 4-byte start code and the PPS a 3-byte one, and both are collected
            // into codecConfigInfo.
            RTPPacket.AudDecode config = packet.decodeAud(SampleData.Hex("09f00000016742c00b00000168ce"), 0, 14);
            Assert.Equal("6742c00b", Hex(config.codecConfigInfo.sps));
            Assert.Equal("68ce", Hex(config.codecConfigInfo.ppss[0]));
        }

        [Fact]
        public void SpropParameterSets()
        {
            H264CodecConfigParts parts = new H264CodecConfigParts();
            // With no SPS and no PPS the string is empty.
            Assert.Equal("", parts.getSpropParameterSetsStr());
            parts.addPPS(new byte[] { 0x68, 0xce });
            // With only a PPS, toString gives its base64 alone.
            Assert.Equal("aM4=", parts.toString());
            parts.sps = new byte[] { 0x67, 0x42 };
            parts.addPPS(new byte[] { 0x68 });
            // The base64 of the SPS comes first, then each PPS in the order it was added, joined
            // by commas.
            Assert.Equal("Z0I=,aM4=,aA==", parts.getSpropParameterSetsStr());
        }

        private static RTPPacket Packet(string hex)
        {
            RTPPacket packet = new RTPPacket();
            byte[] bytes = SampleData.Hex(hex);
            // The split at byte 2 makes code under test read across two fragments.
            packet.addFragment(new RTPPacketFragment(bytes, 0, 2));
            packet.addFragment(new RTPPacketFragment(bytes, 2, bytes.Length - 2));
            return packet;
        }

        private static string Hex(byte[] bytes)
        {
            return BufferUtils.encodeHexString(bytes);
        }
    }
}
