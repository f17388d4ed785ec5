/*
 * Checks AACUtils' conversions between AACFrame objects and their byte forms. These cover ADTS
 * headers written and read back, the two-byte codec configuration and the WAVEFORMATEX built
 * around it, and the search for the first run of back-to-back frames. Inputs come either from
 * AACFrame setters or from hex strings through SampleData.Hex. Outputs are compared through
 * getters, toString or BufferUtils.encodeHexString, and the tests share no state.
 */
using MediaStreamSrcBrivavanMulticast.Model;
using Xunit;

namespace MediaStreamSrcBrivavanMulticast.Tests
{
    public class AacTests
    {
        [Fact]
        public void DecodeFrameUndoesFrameToDTSBuffer()
        {
            AACFrame frame = new AACFrame();
            frame.setRateIndex(AACUtils.sampleRateToIndex(44100));
            frame.setChannelIndex(AACUtils.channelCountToIndex(8));
            frame.setSize(1000);
            frame.setRdb(1);
            frame.setErrorBitsAbsent(false);
            byte[] header = new byte[9];

            // Writing at offset 2 instead of 0 checks that the writer and the decoder both honour
            // the offset.
            AACUtils.frameToDTSBuffer(frame, header, 2);
            AACFrame decoded = AACUtils.decodeFrame(header, 2);

            Assert.Equal(4, decoded.getRateIndex());
            Assert.Equal(44100, decoded.getSampleRate());
            Assert.Equal(7, decoded.getChannelIndex());
            Assert.Equal(8, decoded.getChannels());
            Assert.Equal(1000, decoded.getSize());
            // An rdb of 1 is the ADTS field value for two raw data blocks, so 2 × 1024 = 2048
            // samples.
            Assert.Equal(2048, decoded.getSampleCount());
            Assert.Equal(2, decoded.getProfileObjectType());
            Assert.False(decoded.isErrorBitsAbsent());
            Assert.True(AACUtils.compareFrameParams(header, 2, 4, 7));
            Assert.False(AACUtils.compareFrameParams(header, 2, 3, 7));
            Assert.Equal("{AACFrame: codec:AAC, channels:8, frequency:44100, samplesPerFrame:2048, objectType:LC, size:1000}", decoded.toString());
        }

        [Fact]
        public void DecodeFrameRejectsNoSyncAndUnknownRate()
        {
            // From offset 1 the bytes start f1 50, so no 12-bit sync word is there.
            Assert.Null(AACUtils.decodeFrame(SampleData.Hex("fff1503f5fff00"), 1));
            // The byte f8 holds sampling index 14 in bits 2 to 5, a reserved index with no rate.
            Assert.Null(AACUtils.decodeFrame(SampleData.Hex("fff1f8805fff00"), 0));
        }

        [Fact]
        public void CodecConfigRoundTripAndWaveFormatEx()
        {
            AACFrame frame = AACUtils.decodeFrame(SampleData.Hex("fff14c8000ff00"), 0);
            byte[] config = new byte[2];

            AACUtils.encodeAACCodecConfig(frame, config, 0);
            AACFrame decoded = AACUtils.decodeAACCodecConfig(config, 0);

            // In bits, 1190 is 00010 0011 0010 000: object type 2, rate index 3 (48000 Hz) and 2
            // channels, matching the 4c 80 of the ADTS header it came from.
            Assert.Equal("1190", BufferUtils.encodeHexString(config));
            Assert.Equal(48000, decoded.getSampleRate());
            Assert.Equal(2, decoded.getChannels());
            Assert.Equal(2, decoded.getProfileObjectType());
            // Tag 0x00ff, channels, rate, bytes per second, block align, bits, cbSize, config; all
            // little-endian.
            Assert.Equal("ff00" + "0200" + "80bb0000" + "00000000" + "0200" + "1000" + "0200" + "1190",
                BufferUtils.encodeHexString(AACUtils.codecConfigToWaveFormatEX(config, 0, 2)));
        }

        [Fact]
        public void DecodeFirstChunkSkipsToTwoFramesInARow()
        {
            // A stray sync word at 1 whose size does not lead to a second header, then two
            // 8-byte frames at 9.
            byte[] buffer = SampleData.Hex("00" + "fff150800140aaaa" + "fff1508001000000" + "fff1508001000000" + "0000000000000000");

            // The stray header's 13-bit length is 10, so it points at 11, inside the frame at 9,
            // where no sync word starts; the frames at 9 and 17 each give length 8.
            Assert.Equal(9, AACUtils.decodeFirstChunkAACP(buffer, 0, buffer.Length));
            // When no frame is found, the result is the start offset, here 0 and 5 in the next
            // call.
            Assert.Equal(0, AACUtils.decodeFirstChunkAACP(new byte[20], 0, 20));
            // From offset 5, a sync word in the last three bytes is not read as a header past len.
            Assert.Equal(5, AACUtils.decodeFirstChunkAACP(SampleData.Hex("0000000000000000000000000000000000fff150"), 5, 20));
        }

        [Fact]
        public void UnknownRatesAndChannelCountsFallBackToIndexZero()
        {
            Assert.Equal(11, AACUtils.sampleRateToIndex(8000));
            Assert.Equal(0, AACUtils.sampleRateToIndex(12345));
            Assert.Equal(2, AACUtils.channelCountToIndex(2));
            // ADTS has no channel configuration for 7 channels (index 7 means 8), so 7 falls back
            // to 0.
            Assert.Equal(0, AACUtils.channelCountToIndex(7));
            Assert.Equal("Unknown[40]", AACUtils.profileObjectTypeToString(40));
        }
    }
}
