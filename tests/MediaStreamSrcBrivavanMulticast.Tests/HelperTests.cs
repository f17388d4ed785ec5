/*
 * Unit tests for the small helpers used by the demuxer: byte and hex conversion, byte searches, an
 * Exp-Golomb bit reader, and hex-dump formatting. They also cover counters that extend wrapping
 * values, the typed property store, a dictionary that returns defaults, fragment lists with their
 * reader, and FLV name lookups. Each test builds its own objects, so no state is shared between
 * them. The expected values pin down edge cases such as null or short input, negative skips and
 * values that cannot be parsed.
 */
using System;
using System.Collections.Generic;
using MediaStreamSrcBrivavanMulticast.Model;
using Xunit;

namespace MediaStreamSrcBrivavanMulticast.Tests
{
    public class HelperTests
    {
        [Fact]
        public void BufferUtilsHexAndIntegers()
        {
            Assert.Equal("00ff3c", BufferUtils.encodeHexString(new byte[] { 0, 0xff, 0x3c }));
            Assert.Equal("ff3c", BufferUtils.encodeHexString(new byte[] { 0, 0xff, 0x3c }, 1, 2));
            // An odd-length hex string reads as if it had a leading zero, so abc gives 0a bc.
            Assert.Equal(new byte[] { 0x0a, 0xbc }, BufferUtils.decodeHexString("abc"));

            byte[] bytes = { 0xff, 0x01, 0x02, 0x03, 0x04 };
            // Bytes 1 to 3 read big-endian as 0x010203, or little-endian with the true flag as
            // 0x030201.
            Assert.Equal(0x010203, BufferUtils.byteArrayToInt(bytes, 1, 3));
            Assert.Equal(0x030201, BufferUtils.byteArrayToInt(bytes, 1, 3, true));
            // With no range, the first four bytes are read, and the top byte ff makes the int
            // negative.
            Assert.Equal(unchecked((int)0xff010203), BufferUtils.byteArrayToInt(bytes));
            Assert.Equal(0xff01020304L, BufferUtils.byteArrayToLong(bytes, 0, 5));
            Assert.Equal(0x04030201ffL, BufferUtils.byteArrayToLong(bytes, 0, 5, true));
            // An 8-byte array is read whole: 0x0102 is 258.
            Assert.Equal(258L, BufferUtils.byteArrayToLong(new byte[] { 0, 0, 0, 0, 0, 0, 1, 2 }));
            // ff 01 read as a signed short is 0xff01, which is -255. Read little-endian it is
            // 0x01ff.
            Assert.Equal(-255, BufferUtils.byteArrayToShort(bytes, 0));
            Assert.Equal(0x01ff, BufferUtils.byteArrayToShort(bytes, 0, 2, true));
            Assert.Equal("string", BufferUtils.byteArrayToString(new byte[] { 0x73, 0x74, 0x72, 0x69, 0x6e, 0x67 }));

            // 258 is 0x0102, so its four big-endian bytes are 0 0 1 2.
            Assert.Equal(new byte[] { 0, 0, 1, 2 }, BufferUtils.intToByteArray(258));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 1, 0, 2 }, BufferUtils.longToByteArray(0x10002L));
            byte[] buffer = new byte[6];
            // Writes 0x01020304 little-endian into bytes 1 to 4, leaving bytes 0 and 5 at zero.
            BufferUtils.intToByteArray(0x01020304, buffer, 1, 4, true);
            Assert.Equal(new byte[] { 0, 4, 3, 2, 1, 0 }, buffer);
            // 0x0102 written big-endian into 3 bytes at 0 gives 00 01 02.
            BufferUtils.longToByteArray(0x0102L, buffer, 0, 3);
            Assert.Equal(new byte[] { 0, 1, 2, 2, 1, 0 }, buffer);
            // Written little-endian at 3, the value gives 02 01 00, which is already there, so the
            // buffer does not change.
            BufferUtils.longToByteArray(0x0102L, buffer, 3, 3, true);
            Assert.Equal(new byte[] { 0, 1, 2, 2, 1, 0 }, buffer);
        }

        [Fact]
        public void BufferUtilsSearches()
        {
            byte[] source = { 1, 2, 1, 2, 3 };
            // indexOf returns the first match. It gives -1 when the pattern is absent, when it is
            // longer than the source, or when the source is null.
            Assert.Equal(3, BufferUtils.indexOf(source, new byte[] { 2, 3 }));
            Assert.Equal(0, BufferUtils.indexOf(source, new byte[] { 1 }));
            Assert.Equal(-1, BufferUtils.indexOf(source, new byte[] { 2, 4 }));
            Assert.Equal(-1, BufferUtils.indexOf(source, new byte[6]));
            Assert.Equal(-1, BufferUtils.indexOf(null, source));
            // indexOfDifferent gives the first position where the arrays differ, here 2 (1 against
            // 3). It gives -1 when the shorter array is a prefix of the longer.
            Assert.Equal(2, BufferUtils.indexOfDifferent(source, new byte[] { 1, 2, 3 }));
            Assert.Equal(-1, BufferUtils.indexOfDifferent(source, new byte[] { 1, 2 }));
            Assert.True(BufferUtils.startsWith(source, new byte[] { 1, 2 }));
            Assert.False(BufferUtils.startsWith(source, new byte[] { 2 }));
            // Two nulls count as a match.
            Assert.True(BufferUtils.startsWith(null, null));
        }

        [Fact]
        public void BitReaderReadsExpGolombAndBits()
        {
            // Bits: 1 | 010 | 011 | 00100 | 00101 | 110 | 01010 | 0000000
            BitReader reader = new BitReader(SampleData.Hex("a642e500"));
            Assert.Equal(32, reader.remaining());
            // Exp-Golomb reads: 1 gives 0, 010 gives 1, and 011 gives 2, which signed is -1. Then
            // 00100 gives 3, and 00101 gives 4, which signed is -2.
            Assert.Equal(0, reader.readExpGolomb());
            Assert.Equal(1, reader.readExpGolomb());
            Assert.Equal(-1, reader.readExpGolombSigned());
            Assert.Equal(3, reader.readExpGolomb());
            Assert.Equal(-2, reader.readExpGolombSigned());
            // peekInt reads the next 3 bits, 110 = 6, without moving. getIntSigned then reads the
            // same bits as the two's-complement value -2.
            Assert.Equal(6, reader.peekInt(3));
            Assert.Equal(-2, reader.getIntSigned(3));
            // 20 of the 32 bits are used, so 12 remain.
            Assert.Equal(12, reader.remaining());
            // The next 5 bits, 01010, are 0x0a, bringing the count to 25.
            Assert.Equal(0x0a, reader.getLong(5));
            Assert.Equal(25, reader.getCount());

            // The reader covers only bytes 1 and 2: after ff is read, 8 bits remain, so 16 in all.
            BitReader fromOffset = new BitReader(SampleData.Hex("00ff80"), 1, 3);
            Assert.Equal(0xff, fromOffset.getInt(8));
            Assert.Equal(8, fromOffset.remaining());
        }

        [Fact]
        public void DebugUtilsLayout()
        {
            byte[] bytes = new byte[17];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(0x30 + i);
            }
            // A full line holds 16 bytes in two groups of eight with a wider gap between them,
            // then the same bytes as text. The 17th byte, 0x40, starts a new line.
            Assert.Equal("30 31 32 33 34 35 36 37   38 39 3A 3B 3C 3D 3E 3F  01234567 89:;<=>?\n40  @\n", DebugUtils.formatBytes(bytes));
            // The true flag puts the offset, here 1, right-aligned at the start of the line.
            Assert.StartsWith("    1: 31 32", DebugUtils.formatBytes(bytes, 1, 16, true));
            Assert.Equal("00 1F ", DebugUtils.formatBytesShort(new byte[] { 0, 0x1f }));
            // A byte that cannot be printed shows as a dot.
            Assert.Equal("00  .\n", DebugUtils.formatBytes(new byte[1]));
            Assert.Equal("(byte)0x30, (byte)0x31, \n", DebugUtils.formatBytesStruct(bytes, 0, 2));
            Assert.Equal("<null ptr>", DebugUtils.formatBytes(null));
            // javaSubString takes begin and end indexes, not a length, so 1 to 4 of abcdef is bcd.
            Assert.Equal("bcd", CSharpUtils.javaSubString("abcdef", 1, 4));
            // currentTimeMillis must be within a second of the Unix time in milliseconds.
            Assert.InRange(CSharpUtils.currentTimeMillis() - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), -1000, 1000);
        }

        [Fact]
        public void CountersAcrossAWrap()
        {
            RolloverLong rollover = new RolloverLong(16);
            // The 16-bit counter reads 100 after 60000 as a step across the wrap, giving 65536 +
            // 100.
            Assert.Equal(60000, rollover.set(60000));
            Assert.Equal(65536 + 100, rollover.set(100));
            Assert.Equal(65536 + 300, rollover.set(300));
            // setAbs keeps only the low 16 bits, 0x0005, and places them in the current wrap.
            Assert.Equal(65536 + 5, rollover.setAbs(0x30005));

            RTPSequence sequence = new RTPSequence();
            // The first number lands in wrap 1, at 0x1fffe. 0x0001 then moves into wrap 2, and the
            // late 0xffff goes back into wrap 1 rather than wrap 3.
            Assert.Equal(0x1fffe, Sequence(sequence, 0xfffe));
            Assert.Equal(0x20001, Sequence(sequence, 0x0001));
            Assert.Equal(0x1ffff, Sequence(sequence, 0xffff));
            Assert.Equal(0x20002, Sequence(sequence, 0x0002));

            OBDERELLoggingThrottle throttle = new OBDERELLoggingThrottle();
            // The default throttle lets the first message through and holds back the next. A
            // throttle of 0 lets every message through.
            Assert.True(throttle.doLog());
            Assert.False(throttle.doLog());
            OBDERELLoggingThrottle none = new OBDERELLoggingThrottle(0);
            Assert.True(none.doLog());
            Assert.True(none.doLog());
        }

        [Fact]
        public void PropertiesAndDictionaryDefaults()
        {
            OBDERELProperties properties = new OBDERELProperties();
            properties.setProperty("int", "12");
            properties.setProperty("long", 5);
            properties.setProperty("double", 2.6);
            properties.setProperty("bad", "x");
            properties.setProperty("yes", "Yes");
            OBDERELProperties copy = new OBDERELProperties();
            copy.putAll(properties);

            Assert.Equal(12, copy.getPropertyInt("int", 1));
            // The double 2.6 read as an int rounds to 3 rather than truncating to 2.
            Assert.Equal(3, copy.getPropertyInt("double", 1));
            // A value that cannot be parsed, or a missing key, gives the default.
            Assert.Equal(1, copy.getPropertyInt("bad", 1));
            Assert.Equal(1, copy.getPropertyInt("missing", 1));
            Assert.Equal(5L, copy.getPropertyLong("long", 1));
            Assert.Equal(12L, copy.getPropertyLong("int", 1));
            Assert.Equal(5.0, copy.getPropertyDouble("long", 1));
            Assert.Equal(0.5, copy.getPropertyDouble("missing", 0.5));
            // Yes reads as true. The unparsable x reads as false, not as the default of true.
            Assert.True(copy.getPropertyBoolean("yes", false));
            Assert.False(copy.getPropertyBoolean("bad", true));
            Assert.True(copy.getPropertyBoolean("missing", true));
            Assert.Equal("x", copy.getPropertyStr("bad", "d"));
            Assert.Equal("d", copy.getPropertyStr("missing", "d"));
            Assert.Null(copy.getProperty("missing"));
            // Setting a key that is already present throws ArgumentException, including a key that
            // putAll copied in.
            Assert.Throws<ArgumentException>(() => copy.setProperty("int", "13"));

            BrivavanDictionary<string, int> dictionary = new BrivavanDictionary<string, int>();
            dictionary["a"] = 4;
            IDictionary<string, int> asInterface = dictionary;
            Assert.Equal(4, asInterface["a"]);
            // A missing key reads as 0, the default int, through both the interface and the class
            // indexer, instead of throwing.
            Assert.Equal(0, asInterface["b"]);
            Assert.Equal(0, dictionary["b"]);
        }

        [Fact]
        public void Fragments()
        {
            byte[] bytes = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
            RTPPacketFragmentList list = new RTPPacketFragmentList();
            list.addPacketFragment(new RTPPacketFragment(bytes, 8, 2));
            // Inserting at index 0 puts bytes 1 to 3 ahead of bytes 8 and 9.
            list.addPacketFragment(0, new RTPPacketFragment(bytes, 1, 3));
            Assert.Equal(new byte[] { 1, 2, 3, 8, 9 }, list.toByteArray());
            // removeFragment returns the removed fragment, here the 3-byte one, and null for an
            // index out of range.
            Assert.Equal(3, list.removeFragment(0).getLen());
            Assert.Null(list.removeFragment(5));
            Assert.Equal(2, list.size());
            RTPPacketFragmentList whole = new RTPPacketFragmentList();
            whole.addPacketFragment(new RTPPacketFragment(bytes));
            // A list holding one whole-array fragment returns the array itself, unless true asks
            // for a copy.
            Assert.Same(bytes, whole.toByteArray());
            Assert.NotSame(bytes, whole.toByteArray(true));
            Assert.Empty(new RTPPacketFragmentList().toByteArray());

            List<RTPPacketFragment> fragments = new List<RTPPacketFragment>
            {
                new RTPPacketFragment(bytes, 0, 4), new RTPPacketFragment(bytes, 4, 0), new RTPPacketFragment(bytes, 4, 4), new RTPPacketFragment(bytes, 8, 4)
            };
            // The reader spans four fragments, one of them empty, 12 bytes in all.
            RTPPacketFragmentListReader reader = new RTPPacketFragmentListReader(fragments, 12);
            // Skipping 6 crosses the empty fragment, so the next byte is 6. A skip of 2 from 7
            // then reaches 9.
            reader.skip(6);
            Assert.Equal(6, reader.getByte());
            reader.skip(2);
            Assert.Equal(9, reader.getByte());
            // 10 of the 12 bytes have been read or skipped, so 2 remain.
            Assert.Equal(2, reader.remaining());
            // The count stays at 10, so the negative skip does not move the reader.
            reader.skip(-1);
            Assert.Equal(10, reader.count());

            // trim keeps the first 6 bytes as 4 + 0 + 2, cutting the third fragment short and
            // dropping the last.
            RTPPacketFragmentListReader.trim(fragments, 6);
            Assert.Equal(new[] { 4, 0, 2 }, fragments.ConvertAll(f => f.getLen()));
        }

        [Fact]
        public void FLVNames()
        {
            Assert.Equal("H264", FLVUtils.videoCodecToString(IVHost.CODEC_VIDEO_H264));
            // Unknown codecs print as UNKNOWN[n] and unknown frame types as U. In metadata,
            // unknown audio codecs fall back to mp4a.
            Assert.Equal("UNKNOWN[12]", FLVUtils.videoCodecToString(12));
            Assert.Equal("AAC", FLVUtils.audioCodecToString(IVHost.CODEC_AUDIO_AAC));
            Assert.Equal("UNKNOWN[12]", FLVUtils.audioCodecToString(12));
            Assert.Equal(".mp3", FLVUtils.audioCodecToMetaDataString(15));
            Assert.Equal("mp4a", FLVUtils.audioCodecToMetaDataString(99));
            Assert.Equal("B", FLVUtils.frameTypeToString(FLVUtils.FLV_DFRAME));
            Assert.Equal("U", FLVUtils.frameTypeToString(7));
        }

        private static long Sequence(RTPSequence sequence, int value)
        {
            // A 4-byte RTP header: 0x80 sets version 2 and 0x21 payload type 33, followed by the
            // big-endian sequence number.
            sequence.handleRTPPacket(null, new byte[] { 0x80, 0x21, (byte)(value >> 8), (byte)value }, 0, 4);
            return sequence.longValue();
        }
    }
}
