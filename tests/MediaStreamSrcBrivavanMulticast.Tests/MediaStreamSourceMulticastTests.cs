/*
 * Drives MediaStreamSourceMulticast directly and through a MediaElement. Frames added with
 * addVideoFrame come back as samples whose 4-byte lengths are replaced by 00000001 start codes.
 * Samples are timed in 100 ns units from the first frame, with key frames flagged. The player gets
 * the source through SetSource, and the tests poll player.Samples with a time limit, since samples
 * arrive on another thread. The capture-file tests write records to Documents/video1.raw under a
 * temporary HOME and let startStreamThread read them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using MediaStreamSrcBrivavanMulticast.Classes;
using MediaStreamSrcBrivavanMulticast.Model;
using Xunit;

namespace MediaStreamSrcBrivavanMulticast.Tests
{
    public class MediaStreamSourceMulticastTests
    {
        [Fact]
        public void FedFramesComeOutTimedBehindStartCodes()
        {
            MediaStreamSourceMulticast source = new MediaStreamSourceMulticast();
            source.setVideoCodecInfo("0142c00b");
            source.setVideoFrameWidth(100);
            source.setVideoFrameHeight(60);
            // Frame type 1 marks a key frame, and its two units, 6588 and 4188aa, each get a start
            // code.
            source.addVideoFrame(1, 1000, SampleData.Hex("000000026588000000034188aa"), 0, 13);
            // The second length runs past the buffer, so the rewrite stops there.
            source.addVideoFrame(2, 1040, SampleData.Hex("00000002419a000000ff01"), 0, 11);
            // The expected samples leave out this frame, whose timecode 960 is earlier than the
            // frame before it.
            source.addVideoFrame(1, 960, SampleData.Hex("000000016588"), 0, 6);
            source.addVideoFrame(3, 1080, SampleData.Hex("000000014101"), 0, 6);
            // Only one stream, the video one, is described, even though an audio frame was added.
            source.addAudioFrame(1000, new byte[] { 0x21 }, 0, 1);
            MediaElement player = new MediaElement();
            player.SetSource(source);

            IList<MediaElement.ReceivedSample> samples = WaitForSamples(player, 3);

            MediaStreamDescription video = Assert.Single(player.Streams);
            Assert.Equal(MediaStreamType.Video, video.Type);
            Assert.Equal("0142c00b", video.MediaAttributes[MediaStreamAttributeKeys.CodecPrivateData]);
            Assert.Equal("60", video.MediaAttributes[MediaStreamAttributeKeys.Height]);
            Assert.Equal(new[] { "000000016588000000014188AA", "00000001419A000000FF01", "000000014101" }, samples.Select(s => Convert.ToHexString(s.Bytes)));
            // Timecodes 1000, 1040 and 1080 ms become offsets from the first in 100 ns units: 0,
            // 400000 and 800000.
            Assert.Equal(new long[] { 0, 400000, 800000 }, samples.Select(s => s.Timestamp));
            // Only the frame-type-1 sample carries the key-frame flag.
            Assert.Equal(new[] { true, false, false }, samples.Select(s => s.Attributes.ContainsKey(MediaSampleAttributeKeys.KeyFrameFlag)));
            Assert.Equal("100", samples[1].Attributes[MediaSampleAttributeKeys.FrameWidth]);
        }

        [Fact]
        public void BufferIsFullAt180FramesInEitherQueue()
        {
            MediaStreamSourceMulticast audio = new MediaStreamSourceMulticast();
            MediaStreamSourceMulticast video = new MediaStreamSourceMulticast();
            // 179 frames in a queue are not enough. The 180th makes isBufferFull true, whether
            // that queue is audio or video.
            for (int i = 0; i < 179; i++)
            {
                audio.addAudioFrame(i, new byte[1], 0, 1);
                video.addVideoFrame(2, i, new byte[1], 0, 1);
            }
            Assert.False(audio.isBufferFull());
            Assert.False(video.isBufferFull());

            audio.addAudioFrame(179, new byte[1], 0, 1);
            video.addVideoFrame(2, 179, new byte[1], 0, 1);
            Assert.True(audio.isBufferFull());
            Assert.True(video.isBufferFull());

            // After flipped(false), the video source no longer reports full.
            video.flipped(false);
            Assert.False(video.isBufferFull());
        }

        [Fact]
        public void PlaysTheVideoRecordsOfACaptureFile()
        {
            MemoryStream file = new MemoryStream();
            WriteRecord(file, "soun", 0, 1000, new byte[] { 0x21, 0x10 });
            WriteRecord(file, "vide", 1, 1000, SampleData.Hex("000000026588"));
            WriteRecord(file, "vide", 2, 1040, SampleData.Hex("00000002419a"));
            WriteRecord(file, "vide", 2, 1080, SampleData.Hex("00000002419b"));

            // The audio record is written first, but only the three video records become samples.
            IList<MediaElement.ReceivedSample> samples = PlayCaptureFile(file, 3, false);

            Assert.Equal(new[] { "000000016588", "00000001419A", "00000001419B" }, samples.Select(s => Convert.ToHexString(s.Bytes)));
            Assert.Equal(new long[] { 0, 400000, 800000 }, samples.Select(s => s.Timestamp));
            Assert.Equal(new[] { true, false, false }, samples.Select(s => s.Attributes.ContainsKey(MediaSampleAttributeKeys.KeyFrameFlag)));
        }

        [Fact]
        public void CloseStreamEndsTheCaptureWorker()
        {
            MemoryStream file = new MemoryStream();
            for (int i = 0; i < 100; i++)
            {
                // 100 frames, 40 ms apart.
                WriteRecord(file, "vide", 2, 1000 + 40 * i, SampleData.Hex("00000002419a"));
            }

            IList<MediaElement.ReceivedSample> samples = PlayCaptureFile(file, 100, true);

            // Closing after the first sample must stop the worker well short of 100. Up to 10
            // samples may get through during the one-second wait.
            Assert.InRange(samples.Count, 1, 10);
        }

        /// <summary>
        /// Plays Documents/video1.raw of a temporary home; with close, closeStream is called once
        /// the first sample came.
        /// </summary>
        private static IList<MediaElement.ReceivedSample> PlayCaptureFile(MemoryStream file, int count, bool close)
        {
            // HOME points to a fresh temporary directory so the source finds Documents/video1.raw
            // there. The finally block restores the old value even if an assertion fails.
            string home = Directory.CreateTempSubdirectory().FullName;
            string oldHome = Environment.GetEnvironmentVariable("HOME");
            try
            {
                Environment.SetEnvironmentVariable("HOME", home);
                Directory.CreateDirectory(Path.Combine(home, "Documents"));
                File.WriteAllBytes(Path.Combine(home, "Documents", "video1.raw"), file.ToArray());
                MediaStreamSourceMulticast source = new MediaStreamSourceMulticast();
                source.setVideoCodecInfo("0142c00b");
                MediaElement player = new MediaElement();
                player.SetSource(source);
                Assert.True(source.startStreamThread());
                if (close)
                {
                    WaitForSamples(player, 1);
                    source.closeStream();
                }
                // After a close, fewer than count samples are expected, so the wait is cut to one
                // second.
                WaitForSamples(player, count, close ? 1000 : 5000);
                return player.Samples;
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", oldHome);
            }
        }

        /// <summary>
        /// A record is a 4-byte ASCII tag, a 4-byte frame type, an 8-byte timecode, 8 zero bytes
        /// and a 4-byte payload length. That makes 28 header bytes, followed by the payload.
        /// </summary>
        private static void WriteRecord(MemoryStream file, string tag, int frameType, long timecode, byte[] payload)
        {
            file.Write(System.Text.Encoding.ASCII.GetBytes(tag));
            file.Write(BufferUtils.intToByteArray(frameType, 4));
            file.Write(BufferUtils.longToByteArray(timecode, 8));
            file.Write(BufferUtils.longToByteArray(0, 8));
            file.Write(BufferUtils.intToByteArray(payload.Length, 4));
            file.Write(payload);
        }

        private static IList<MediaElement.ReceivedSample> WaitForSamples(MediaElement player, int count, int milliseconds = 5000)
        {
            // Polls every 20 ms until count samples have arrived or the time is up, and returns
            // the list either way.
            for (int waited = 0; waited < milliseconds && player.Samples.Count < count; waited += 20)
            {
                Thread.Sleep(20);
            }
            return player.Samples;
        }
    }
}
