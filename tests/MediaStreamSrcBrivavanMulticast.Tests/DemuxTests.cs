/*
 * Runs the sample MPEG-TS capture through an RTPDePacketizerMPEGTS and checks the frames and codec
 * configs it hands back. The test class is itself the frame receiver: each callback becomes a hex
 * string in one of three list fields, and the tests assert on those lists. Demux builds a fresh
 * stream, track and depacketizer on every call, but the lists persist for the whole test. A test
 * that calls Demux more than once therefore clears the list it checks before each later call.
 * xUnit makes a new instance for each test, so every test starts with empty lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MediaStreamSrcBrivavanMulticast.Model;
using Xunit;

namespace MediaStreamSrcBrivavanMulticast.Tests
{
    public class DemuxTests : IMediaFrameReceiver
    {
        /// <summary>
        /// Entries read frameType@timecode:hex, so one prefix match checks the frame type, the time
        /// and the leading payload bytes together.
        /// </summary>
        private readonly List<string> videoFrames = new List<string>();
        private readonly List<string> audioFrames = new List<string>();
        /// <summary>
        /// Entries read mediaType/codec:hex. The same config can arrive more than once, so the
        /// tests compare the distinct values.
        /// </summary>
        private readonly List<string> configs = new List<string>();

        public void onMediaFrame(RTPTrack rtpTrack, int mediaType, int codec, int frameType, long timecode, byte[] buffer, int offset, int len)
        {
            string frame = frameType + "@" + timecode + ":" + BufferUtils.encodeHexString(buffer, offset, len);
            (mediaType == IVHost.CONTENTTYPE_VIDEO ? videoFrames : audioFrames).Add(frame);
        }

        public void onCodecConfig(RTPTrack rtpTrack, int mediaType, int codec, byte[] buffer, int offset, int len)
        {
            configs.Add(mediaType + "/" + codec + ":" + BufferUtils.encodeHexString(buffer, offset, len));
        }

        /// <summary>
        /// Feeds the datagrams to a depacketizer set up as a library user would: filters on the
        /// stream before startup, options before init.
        /// </summary>
        private void Demux(IEnumerable<byte[]> datagrams, Action<RTPStream> filters = null, OBDERELProperties properties = null)
        {
            // The track and the stream are linked both ways, and this instance is registered as
            // the receiver through which onMediaFrame and onCodecConfig are called.
            RTPStream stream = new RTPStream();
            RTPTrack track = new RTPTrack(RTPDePacketizerMPEGTS.MPEGTSTRACKNAME_TRANSPORT);
            track.setStream(stream);
            stream.addTrackInternal(track);
            stream.setFrameReceiver(this);
            filters?.Invoke(stream);
            RTPDePacketizerMPEGTS depacketizer = new RTPDePacketizerMPEGTS();
            if (properties != null)
            {
                depacketizer.setProperties(properties);
            }
            depacketizer.init(new RTPContext(), new RTPDePacketizerItem());
            depacketizer.startup(track);
            foreach (byte[] datagram in datagrams)
            {
                // Each datagram is passed whole, from offset 0 for its full length, with a null
                // first argument.
                depacketizer.handleRTPPacket(null, track, datagram, 0, datagram.Length);
            }
        }

        [Fact]
        public void DemultiplexesTheSample()
        {
            Demux(SampleData.Datagrams());

            // The first distinct config, 9/7, carries the AVCC record of SampleData. The second,
            // 8/10, carries the two bytes 1190. Distinct hides the repeats.
            Assert.Equal(new[] { "9/7:" + BufferUtils.encodeHexString(SampleData.Avcc()), "8/10:1190" }, configs.Distinct());
            // 124 video and 236 audio frames are the full counts for the sample. Later tests
            // compare against them to show that a filter, an option or bad input lost nothing it
            // should not have.
            Assert.Equal(124, videoFrames.Count);
            Assert.Equal(236, audioFrames.Count);
            // Length-prefixed: the access unit delimiter, then the SPS.
            Assert.StartsWith("1@1421:0000000209f000000018", videoFrames[0]);
            Assert.StartsWith("2@1461:0000000209f0", videoFrames[1]);
            // The first audio frame is at 1400, 21 before the first video frame at 1421. The
            // second audio frame shares that video timecode.
            Assert.StartsWith("15@1400:de02", audioFrames[0]);
            Assert.StartsWith("15@1421:", audioFrames[1]);
        }

        [Fact]
        public void FiltersSetBeforeStartup()
        {
            // PID 0x200 matches no video in the sample, so video is dropped while all audio still
            // comes through.
            Demux(SampleData.Datagrams(), s => s.setMPEGTSVideoPID(0x200));
            Assert.Empty(videoFrames);
            Assert.Equal(236, audioFrames.Count);

            // Only the list that the next assertion reads is cleared, since each Demux call
            // appends to the same fields.
            audioFrames.Clear();
            // A language the sample's audio matches keeps all 236 frames, while fra keeps none.
            Demux(SampleData.Datagrams(), s => s.settMPEGTSAudioLanguage("ENG"));
            Assert.Equal(236, audioFrames.Count);

            audioFrames.Clear();
            Demux(SampleData.Datagrams(), s => s.settMPEGTSAudioLanguage("fra"));
            Assert.Empty(audioFrames);

            videoFrames.Clear();
            // Program 2 yields nothing: videoFrames was just cleared, and audioFrames is still
            // empty from the fra run.
            Demux(SampleData.Datagrams(), s => s.setMPEGTSProgramID(2));
            Assert.Empty(videoFrames);
            Assert.Empty(audioFrames);
        }

        [Fact]
        public void UnalignedStreamsStillDeliverFrames()
        {
            OBDERELProperties properties = new OBDERELProperties();
            // One option is given as the string false and the other as a bool, so both forms of
            // the value are read.
            properties.setProperty("videoIsAligned", "false");
            properties.setProperty("audioIsAligned", false);
            Demux(SampleData.Datagrams(), null, properties);

            // Single-packet frames are merged in pairs, as the start code is looked for across two
            // packets.
            Assert.NotEmpty(videoFrames);
            Assert.Equal(235, audioFrames.Count);
            // No audio payload may begin with the hex digits fff.
            Assert.All(audioFrames, f => Assert.DoesNotContain(":fff", f));
        }

        [Fact]
        public void DropIncompleteVideoFramesOption()
        {
            // Takes out a TS packet from the middle of a video frame after the first one, whose
            // loss would hold video back until the next codec setup.
            byte[] bytes = SampleData.Bytes();
            // Looks from TS packet 20 onward for the first packet whose second byte is 0x01 and
            // third is 0x00, and takes its index as the packet to drop. The range length
            // bytes.Length / TS - 20 keeps the search within whole packets.
            int cut = Enumerable.Range(20, bytes.Length / SampleData.TS - 20).First(i => bytes[i * SampleData.TS + 1] == 0x01 && bytes[i * SampleData.TS + 2] == 0x00);
            // Keeps every byte whose packet index n / TS differs from cut, then splits the
            // shortened stream back into datagrams.
            List<byte[]> datagrams = SampleData.Datagrams(bytes.Where((b, n) => n / SampleData.TS != cut).ToArray());

            Demux(datagrams);
            // Without the option, the frame that lost a packet is still delivered, so the count
            // stays at 124.
            Assert.Equal(124, videoFrames.Count);

            videoFrames.Clear();
            OBDERELProperties properties = new OBDERELProperties();
            properties.setProperty("dropIncompleteMPEGTSVideoFrames", true);
            Demux(datagrams, null, properties);
            // With dropIncompleteMPEGTSVideoFrames set, that frame is left out, giving 123.
            Assert.Equal(123, videoFrames.Count);
        }

        [Fact]
        public void ShortAndUnsyncedDatagramsDoNotStopLaterFrames()
        {
            List<byte[]> datagrams = SampleData.Datagrams();
            // A 100-byte datagram goes in at position 3 and a zeroed datagram two packets long at
            // position 5. The unchanged counts show neither one costs a frame.
            datagrams.Insert(3, new byte[100]);
            datagrams.Insert(5, new byte[2 * SampleData.TS]);
            Demux(datagrams);

            Assert.Equal(124, videoFrames.Count);
            Assert.Equal(236, audioFrames.Count);
        }

        [Fact]
        public void WriteUnwrapsAWrappedFrameWithinItsSize()
        {
            // One length-prefixed unit that holds two units behind start codes, at the start of a
            // buffer that goes on past the packet.
            byte[] bytes = SampleData.Hex("0000000c" + "0000000109f0" + "000000016588" + "ffffff");
            RTPStream stream = new RTPStream();
            RTPTrack track = new RTPTrack("video");
            track.setStream(stream);
            stream.setFrameReceiver(this);
            RTPPacket packet = new RTPPacket();
            // The fragment covers only the first 16 bytes (4 + 6 + 6), so the trailing ffffff is
            // in the buffer but outside the packet.
            packet.addFragment(new RTPPacketFragment(bytes, 0, 16));

            // 40 becomes the timecode of the written frame.
            packet.write(track, 40);

            // The 12-byte unit (0x0c) comes out as two units with 4-byte lengths of 2 each: 09f0
            // and 6588.
            Assert.Equal("1@40:0000000209f0000000026588", Assert.Single(videoFrames));
            // write leaves the caller's buffer exactly as it was.
            Assert.Equal("0000000c0000000109f0000000016588ffffff", BufferUtils.encodeHexString(bytes));
        }

        [Fact]
        public void PmtSectionStartedAgainBeforeItsEnd()
        {
            // A copy of the second PMT packet whose section is 1023 bytes long, twice, as if each
            // lost its last pieces; then the whole PMT.
            byte[] bytes = SampleData.Bytes();
            // at is the offset of packet 15, the second PMT packet.
            int at = 15 * SampleData.TS;
            byte[] pmt = SampleData.Slice(bytes, at, SampleData.TS);
            // Bytes 6 and 7 carry the 12-bit section length. b3 ff gives it 0x3ff, which is 1023.
            pmt[6] = 0xb3;
            pmt[7] = 0xff;
            // The two copies go in just before packet 15, so the real PMT follows them.
            Demux(SampleData.Datagrams(bytes.Take(at).Concat(pmt).Concat(pmt).Concat(bytes.Skip(at)).ToArray()));

            // The full counts mean the two cut-short sections do not keep the later PMT from being
            // read.
            Assert.Equal(124, videoFrames.Count);
            Assert.Equal(236, audioFrames.Count);
        }
    }
}
