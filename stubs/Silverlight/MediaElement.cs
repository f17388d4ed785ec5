// Stand-in for Silverlight's runtime: the MediaElement control, reduced to the media pipeline's
// part. It opens the source it is given, asks each declared stream for its next sample as soon as
// the last one came, until Stop(), and keeps what it got so that a caller can look at it.
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public class MediaElement
    {
        /// <summary>
        /// One sample as the pipeline got it.
        /// </summary>
        public class ReceivedSample
        {
            public MediaStreamType Type;
            public long Timestamp;
            public IDictionary<MediaSampleAttributeKeys, string> Attributes;
            public byte[] Bytes;
        }

        private readonly object sync = new object();
        private MediaStreamSource source;
        private bool playing;
        private readonly List<MediaStreamDescription> streams = new List<MediaStreamDescription>();
        private readonly List<ReceivedSample> samples = new List<ReceivedSample>();

        /// <summary>
        /// Streams and Samples exist only in this stub, not in Silverlight's MediaElement; each
        /// returns a copy taken under the lock.
        /// </summary>
        public IList<MediaStreamDescription> Streams
        {
            get { lock (sync) { return streams.ToArray(); } }
        }

        public IList<ReceivedSample> Samples
        {
            get { lock (sync) { return samples.ToArray(); } }
        }

        public void SetSource(MediaStreamSource mediaStreamSource)
        {
            MediaStreamSource old;
            lock (sync)
            {
                old = source;
                source = mediaStreamSource;
                playing = true;
                streams.Clear();
                samples.Clear();
            }
            if (old != null && old != mediaStreamSource)
            {
                old.openCompleted = null;
                old.sampleCompleted = null;
                old.CloseMedia();
            }
            mediaStreamSource.openCompleted = (attributes, descriptions) => Opened(mediaStreamSource, descriptions);
            mediaStreamSource.sampleCompleted = sample => SampleArrived(mediaStreamSource, sample);
            mediaStreamSource.OpenMediaAsync();
        }

        public void Stop()
        {
            lock (sync)
            {
                playing = false;
            }
        }

        private void Opened(MediaStreamSource from, IEnumerable<MediaStreamDescription> descriptions)
        {
            List<MediaStreamDescription> declared = new List<MediaStreamDescription>(descriptions);
            lock (sync)
            {
                if (from != source)
                {
                    return;
                }
                streams.AddRange(declared);
            }
            foreach (MediaStreamDescription description in declared)
            {
                // Samples are asked for straight after open here, while Silverlight first calls
                // SeekAsync and waits for ReportSeekCompleted.
                RequestSample(from, description.Type);
            }
        }

        private void SampleArrived(MediaStreamSource from, MediaStreamSample sample)
        {
            ReceivedSample received = new ReceivedSample();
            received.Type = sample.MediaStreamDescription.Type;
            received.Timestamp = sample.Timestamp;
            received.Attributes = sample.Attributes;
            received.Bytes = new byte[sample.Count];
            // In Silverlight a sample with a null Stream marks the end of that stream; this stub
            // throws on it instead.
            sample.Stream.Seek(sample.Offset, SeekOrigin.Begin);
            sample.Stream.ReadExactly(received.Bytes, 0, received.Bytes.Length);
            lock (sync)
            {
                if (from != source || !playing)
                {
                    return;
                }
                samples.Add(received);
            }
            RequestSample(from, received.Type);
        }

        private void RequestSample(MediaStreamSource from, MediaStreamType type)
        {
            lock (sync)
            {
                if (from != source || !playing)
                {
                    return;
                }
            }
            from.GetSampleAsync(type);
        }
    }
}
