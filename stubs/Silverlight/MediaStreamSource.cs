// Stand-in for Silverlight's runtime: the media source types of System.Windows.Media, with only
// the members the library calls. The MediaElement of this stand-in drives a source through them.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Windows.Media
{
    public enum MediaStreamType
    {
        Audio,
        Video
    }

    public enum MediaStreamAttributeKeys
    {
        VideoFourCC,
        Width,
        Height,
        CodecPrivateData
    }

    public enum MediaSampleAttributeKeys
    {
        FrameWidth,
        FrameHeight,
        KeyFrameFlag
    }

    public enum MediaSourceAttributesKeys
    {
        Duration,
        CanSeek
    }

    /// <summary>
    /// Empty in this stub, while Silverlight's enum has members for the buffer level in
    /// milliseconds and in bytes.
    /// </summary>
    public enum MediaStreamSourceDiagnosticKind
    {
    }

    public class MediaStreamDescription
    {
        public MediaStreamDescription(MediaStreamType type, IDictionary<MediaStreamAttributeKeys, string> mediaStreamAttributes)
        {
            Type = type;
            MediaAttributes = mediaStreamAttributes;
        }

        public MediaStreamType Type { get; private set; }

        public IDictionary<MediaStreamAttributeKeys, string> MediaAttributes { get; private set; }
    }

    public class MediaStreamSample
    {
        public MediaStreamSample(MediaStreamDescription mediaStreamDescription, Stream stream, long offset, long count, long timestamp, IDictionary<MediaSampleAttributeKeys, string> attributes)
        {
            MediaStreamDescription = mediaStreamDescription;
            Stream = stream;
            Offset = offset;
            Count = count;
            Timestamp = timestamp;
            Attributes = attributes;
        }

        public MediaStreamDescription MediaStreamDescription { get; private set; }

        public Stream Stream { get; private set; }

        public long Offset { get; private set; }

        public long Count { get; private set; }

        public long Timestamp { get; private set; }

        public IDictionary<MediaSampleAttributeKeys, string> Attributes { get; private set; }
    }

    /// <summary>
    /// The pipeline (here the stand-in MediaElement) calls the abstract members; the source answers
    /// through the Report methods, which hand the answer back to whoever opened it.
    /// </summary>
    public abstract class MediaStreamSource
    {
        internal Action<IDictionary<MediaSourceAttributesKeys, string>, IEnumerable<MediaStreamDescription>> openCompleted;
        internal Action<MediaStreamSample> sampleCompleted;

        protected internal abstract void OpenMediaAsync();

        protected internal abstract void GetSampleAsync(MediaStreamType mediaStreamType);

        protected internal abstract void SeekAsync(long seekToTime);

        protected internal abstract void GetDiagnosticAsync(MediaStreamSourceDiagnosticKind diagnosticKind);

        protected internal abstract void SwitchMediaStreamAsync(MediaStreamDescription mediaStreamDescription);

        protected internal abstract void CloseMedia();

        protected void ReportOpenMediaCompleted(IDictionary<MediaSourceAttributesKeys, string> mediaStreamAttributes, IEnumerable<MediaStreamDescription> availableMediaStreams)
        {
            openCompleted?.Invoke(mediaStreamAttributes, availableMediaStreams);
        }

        protected void ReportGetSampleCompleted(MediaStreamSample mediaStreamSample)
        {
            sampleCompleted?.Invoke(mediaStreamSample);
        }

        /// <summary>
        /// Does nothing here, and this stub's MediaElement never calls SeekAsync; in Silverlight
        /// this report lets the pipeline go on after a seek.
        /// </summary>
        protected void ReportSeekCompleted(long timeSeekedTo)
        {
        }
    }
}
