/*
 * Sends the sample transport stream over UDP and checks what the player receives: stream
 * descriptions, sample counts, key-frame flags, timestamp order, and the events the receiver
 * reports. Each ReceiverRun holds a receiver, a player and a port; Send sends datagrams to it, and
 * WaitForSamples and Events read back the results. Raw TS and TS carried inside RTP must give the
 * same samples. A source-specific join must ignore other senders, a port already bound must fail
 * the join, and stop must end playback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using MediaStreamSrcBrivavanMulticast.Model;
using Xunit;

namespace MediaStreamSrcBrivavanMulticast.Tests
{
    public class MulticastReceiverTests
    {
        [Fact]
        public void PlaysRawTransportStream()
        {
            ReceiverRun run = new ReceiverRun();
            run.Send(SampleData.Datagrams());
            IList<MediaElement.ReceivedSample> samples = run.WaitForSamples();

            Assert.Equal(new[] { "begin 127.0.0.1:" + run.port, "end True ", "first packet" }, run.Events());
            MediaStreamDescription video = run.player.Streams.Single(s => s.Type == MediaStreamType.Video);
            Assert.Equal("H264", video.MediaAttributes[MediaStreamAttributeKeys.VideoFourCC]);
            Assert.Equal("100", video.MediaAttributes[MediaStreamAttributeKeys.Width]);
            Assert.Equal("60", video.MediaAttributes[MediaStreamAttributeKeys.Height]);
            // Video private data is the SPS and then the PPS, each behind a 00000001 start code.
            Assert.Equal("00000001" + BufferUtils.encodeHexString(SampleData.NalUnit(7)) + "00000001" + BufferUtils.encodeHexString(SampleData.NalUnit(8)),
                video.MediaAttributes[MediaStreamAttributeKeys.CodecPrivateData]);
            // WAVEFORMATEX: tag 0x00ff, 2 channels, 48000 Hz, then the 2-byte AAC config.
            string audio = run.player.Streams.Single(s => s.Type == MediaStreamType.Audio).MediaAttributes[MediaStreamAttributeKeys.CodecPrivateData];
            Assert.StartsWith("ff00020080bb0000", audio);
            // The AAC config 1190 follows a 2-byte little-endian size field of 2.
            Assert.EndsWith("02001190", audio);

            List<MediaElement.ReceivedSample> videoSamples = samples.Where(s => s.Type == MediaStreamType.Video).ToList();
            List<MediaElement.ReceivedSample> audioSamples = samples.Where(s => s.Type == MediaStreamType.Audio).ToList();
            Assert.Equal(124, videoSamples.Count);
            // The first audio frame, 21 ms before the first video frame, is dropped when video
            // fixes the zero point first.
            Assert.InRange(audioSamples.Count, 235, 236);
            // Every video sample starts with a 4-byte start code.
            Assert.All(videoSamples, s => Assert.Equal(new byte[] { 0, 0, 0, 1 }, s.Bytes.Take(4)));
            Assert.Equal("True", videoSamples[0].Attributes[MediaSampleAttributeKeys.KeyFrameFlag]);
            // Five video samples are key frames, the first sample among them.
            Assert.Equal(5, videoSamples.Count(s => s.Attributes.ContainsKey(MediaSampleAttributeKeys.KeyFrameFlag)));
            foreach (List<MediaElement.ReceivedSample> stream in new[] { videoSamples, audioSamples })
            {
                // Timestamps never go backwards within a stream, and equal neighbours are allowed.
                Assert.True(stream.Zip(stream.Skip(1), (a, b) => b.Timestamp >= a.Timestamp).All(ok => ok));
            }
            // No audio sample begins with the 12-bit ADTS sync word fff.
            Assert.DoesNotContain(audioSamples, s => s.Bytes[0] == 0xff && (s.Bytes[1] & 0xf0) == 0xf0);
        }

        [Fact]
        public void PlaysTransportStreamInsideRtp()
        {
            List<byte[]> datagrams = SampleData.Datagrams();
            List<byte[]> rtp = new List<byte[]>();
            for (int i = 0; i < datagrams.Count; i++)
            {
                // A 12-byte RTP header: version 2, payload type 33, sequence number i in the low
                // byte, timestamp 0 and SSRC 0x4d2.
                byte[] header = SampleData.Hex("8021000000000000000004d2");
                header[3] = (byte)i;
                if (i == 3)
                {
                    header[0] |= 0x20; // padding, its count in the last byte
                    // Four padding bytes follow the payload, the last of them holding the count 4.
                    rtp.Add(header.Concat(datagrams[i]).Concat(new byte[] { 0, 0, 0, 4 }).ToArray());
                }
                else if (i == 5)
                {
                    header[0] |= 0x10; // one word of header extension
                    // The extension header announces one 32-bit word, 12345678, which comes before
                    // the TS payload.
                    rtp.Add(header.Concat(SampleData.Hex("bede000112345678")).Concat(datagrams[i]).ToArray());
                }
                else
                {
                    rtp.Add(header.Concat(datagrams[i]).ToArray());
                }
            }
            ReceiverRun raw = new ReceiverRun();
            raw.Send(datagrams);
            ReceiverRun run = new ReceiverRun();
            run.Send(rtp);

            // Each run has its own receiver and player, so the two sets of samples are collected
            // separately.
            AssertSameSamples(raw.WaitForSamples(), run.WaitForSamples());
        }

        [Fact]
        public void SourceSpecificJoinTakesOnlyTheSource()
        {
            ReceiverRun run = new ReceiverRun("127.0.0.1");
            run.Send(SampleData.Datagrams(), "127.0.0.2");
            Thread.Sleep(300);

            Assert.DoesNotContain("first packet", run.Events());
            Assert.Empty(run.player.Streams);

            run.Send(SampleData.Datagrams());
            // The same data from the allowed source plays, giving SampleFrames samples or one
            // more.
            Assert.InRange(run.WaitForSamples().Count, ReceiverRun.SampleFrames, ReceiverRun.SampleFrames + 1);
            Assert.Contains("first packet", run.Events());
        }

        [Fact]
        public void PortInUseFailsTheJoin()
        {
            int port = ReceiverRun.FreePort();
            // With the port held by another socket, the join ends False with an error message and
            // no first-packet event.
            using (UdpClient holder = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
            {
                ReceiverRun run = new ReceiverRun(null, port);
                Thread.Sleep(200);

                Assert.Equal(new[] { "begin 127.0.0.1:" + port, "end False Error connecting to multicast stream" }, run.Events());
            }
        }

        [Fact]
        public void StopEndsPlayback()
        {
            ReceiverRun run = new ReceiverRun();
            run.Send(SampleData.Datagrams());
            int played = run.WaitForSamples().Count;

            // After stop, a second send adds no samples, and the receiver no longer holds a media
            // stream source.
            run.receiver.stop();
            run.Send(SampleData.Datagrams());
            Thread.Sleep(300);

            Assert.InRange(played, ReceiverRun.SampleFrames, ReceiverRun.SampleFrames + 1);
            Assert.Equal(played, run.player.Samples.Count);
            Assert.Null(run.receiver.getMediaSteramSource());
        }

        private static void AssertSameSamples(IList<MediaElement.ReceivedSample> expected, IList<MediaElement.ReceivedSample> actual)
        {
            foreach (MediaStreamType type in new[] { MediaStreamType.Video, MediaStreamType.Audio })
            {
                // Only the last 124 video and 235 audio samples are compared, so a first audio
                // frame dropped in one run but not the other does not fail the check.
                Assert.Equal(expected.Where(s => s.Type == type).Select(s => Convert.ToHexString(s.Bytes)).TakeLast(type == MediaStreamType.Video ? 124 : 235),
                    actual.Where(s => s.Type == type).Select(s => Convert.ToHexString(s.Bytes)).TakeLast(type == MediaStreamType.Video ? 124 : 235));
            }
        }
    }
}
