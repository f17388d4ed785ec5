/*
 * Feeds H.264 video and audio frames to the media pipeline as a MediaStreamSource. Frames arrive
 * through addVideoFrame and addAudioFrame, or from a background worker that reads records from
 * video1.raw in the Documents folder. Each video payload has its 4-byte NAL length prefixes
 * rewritten as start codes, and frames go into two queues guarded by lock(this). Codec info and
 * frame size must be set before OpenMediaAsync, which copies them into the stream descriptions.
 * Each GetSampleAsync request runs retrieveSampleThread on the thread pool; it waits for a queued
 * frame, converts its millisecond timecode to 100-ns ticks from a base shared by both streams, and
 * reports it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.IO;
using MediaStreamSrcBrivavanMulticast.Model;

namespace MediaStreamSrcBrivavanMulticast.Classes
{ 
    /// <summary>
    /// One buffered frame; mediaType is IVHost.CONTENTTYPE_VIDEO or CONTENTTYPE_AUDIO, matching the
    /// checks in retrieveSampleThread.
    /// </summary>
    public class Sample
    {

        private DateTime Time;
        public DateTime sampleTime
        {
            get { return this.Time; }
            set { this.Time = value; }
        }

        private long timecode;
        /// <summary>
        /// Read as milliseconds: retrieveSampleThread divides it by 1000 to get seconds before
        /// converting to ticks.
        /// </summary>
        public long frameTimecode
        {
            get { return this.timecode; }
            set { this.timecode = value; }
        }

        private int ftype;
        public int frameType
        {
            get { return this.ftype; }
            set { this.ftype = value; }
        }

        private int mtype;
        public int mediaType
        {
            get { return this.mtype; }
            set { this.mtype = value; }
        }

        private byte[] Buffer;
        /// <summary>
        /// Holds the caller's array itself; for video, that array has already been rewritten in
        /// place by the start-code loop.
        /// </summary>
        public byte[] sampleBuffer
        {
            get { return this.Buffer; }
            set { this.Buffer = value; }
        }
    }

    public class MediaStreamSourceMulticast : MediaStreamSource
    {

        /// <summary>
        /// Queue limit checked by isBufferFull and by the file worker; addVideoFrame and
        /// addAudioFrame enqueue regardless of it.
        /// </summary>
        private const int numberOfSamplesBuffer = 180;
        private MediaStreamDescription _videoDesc;
        private MediaStreamDescription _audioDesc;

        private string videoCodecInfo;
        private string audioCodecInfo;

        private bool isStreamStarted = false;

        private Dictionary<MediaSampleAttributeKeys, string> keyFrameAttributes;
        private Dictionary<MediaSampleAttributeKeys, string> nonKeyFrameAttributes;
        private int numFrames = 0;
        /// <summary>
        /// Defaults used if the setters are not called; OpenMediaAsync copies the current width and
        /// height into its attribute maps, so later setter calls do not change them.
        /// </summary>
        private int _frameWidth = 560;
        private int _frameHeight = 320;
        private long lastVideoTimecode = -1;
        private long lastAudioTimecode = -1;
        /// <summary>
        /// -1 means no base yet. The first frame dequeued from either queue sets it, and only that
        /// assignment changes it, so clearing the queues in CloseMedia or flipped keeps the old
        /// base.
        /// </summary>
        private long timecodeOffset = -1;
        private Queue<Sample> videoBufferList = new Queue<Sample>();
        private Queue<Sample> audioBufferList = new Queue<Sample>();
        /// <summary>
        /// Shared attribute map given to every audio sample.
        /// </summary>
        private Dictionary<MediaSampleAttributeKeys, string> emptyDictionary = new Dictionary<MediaSampleAttributeKeys, string>();

        private BackgroundWorker _worker = new BackgroundWorker();
        public string _filepath = @"C:\videos\video1.avi";

        /// <summary>
        /// Written by closeStream and startStreamThread and read by the worker thread on each pass;
        /// it starts true, so the worker loop only runs after startStreamThread sets it false.
        /// </summary>
        private volatile bool _done = true;
        private bool _flipped = true;

        /******************************** public methods ********************************/        

        public void setVideoFrameWidth(int width)
        {
            this._frameWidth = width;
        }

        public void setVideoFrameHeight(int height)
        {
            this._frameHeight = height;
        }


        /// <summary>
        /// Passed as CodecPrivateData; without it OpenMediaAsync describes no video stream and
        /// _videoDesc stays null.
        /// </summary>
        public void setVideoCodecInfo(String codecInfo)
        {
            this.videoCodecInfo = codecInfo;
        }

        public void setAudioCodecInfo(String codecInfo)
        {
            this.audioCodecInfo = codecInfo;
        }

        /// <summary>
        /// Rewrites the NAL length prefixes in the caller's buffer, then queues the buffer as a
        /// video sample timestamped with the current time.
        /// </summary>
        public void addVideoFrame(int frameType, long timecode, byte[] buffer, int offset, int len)
        {
            // length field -> Annex B start code
            int ptr = 0;

            // Each NAL unit carries a 4-byte length prefix, which is overwritten with 00 00 00 01.
            // For a 12-byte buffer with lengths 3 and 1, ptr goes 0, then 7, then 12, and the loop
            // ends because fewer than 4 bytes remain.
            while (ptr <= buffer.Length - 4)
            {
                int nalLength = BufferUtils.byteArrayToInt(buffer, ptr, 4, false);
                // A negative length, or one that runs past the buffer, stops the rewrite and
                // leaves the rest of the bytes as they were.
                if (nalLength < 0 || nalLength > buffer.Length - ptr - 4)
                {
                    break;
                }

                buffer[ptr + 0] = 0;
                buffer[ptr + 1] = 0;
                buffer[ptr + 2] = 0;
                buffer[ptr + 3] = 1;

                ptr += nalLength + 4;
            }

            Sample sample = new Sample();
            sample.sampleBuffer = buffer;
            sample.sampleTime = DateTime.Now;
            sample.frameTimecode = timecode;
            sample.frameType = frameType;
            sample.mediaType = IVHost.CONTENTTYPE_VIDEO;

            // Same lock that retrieveSampleThread and the file worker take, so enqueue and dequeue
            // do not interleave.
            lock (this)
            {
                videoBufferList.Enqueue(sample);
            }
        }

        /// <summary>
        /// Full when either queue holds 180 or more samples.
        /// </summary>
        public bool isBufferFull()
        { 
            return (videoBufferList.Count >= numberOfSamplesBuffer) || (audioBufferList.Count >= numberOfSamplesBuffer);
        }

        /// <summary>
        /// Audio bytes are queued as given, with frame type 0, so they get no key-frame attributes
        /// later.
        /// </summary>
        public void addAudioFrame(long timecode, byte[] buffer, int offset, int len)
        {
            Sample sample = new Sample();
            sample.sampleBuffer = buffer;
            sample.sampleTime = DateTime.Now;
            sample.frameTimecode = timecode;
            sample.frameType = 0;
            sample.mediaType = IVHost.CONTENTTYPE_AUDIO;

            lock (this)
            {
                audioBufferList.Enqueue(sample);
            }
        }

        /// <summary>
        /// Builds one description per stream whose codec info is set, then reports a zero duration
        /// and no seeking. Width and height are read here, so they must be set first.
        /// </summary>
        protected override void OpenMediaAsync()
        {
            List<MediaStreamDescription> mediaStreamDescriptions = new List<MediaStreamDescription>();
            Dictionary<MediaSourceAttributesKeys, string> sourceAttributes = new Dictionary<MediaSourceAttributesKeys, string>();

            keyFrameAttributes = new Dictionary<MediaSampleAttributeKeys, string> 
            { { MediaSampleAttributeKeys.FrameWidth, this._frameWidth.ToString()}, 
                {MediaSampleAttributeKeys.FrameHeight,  this._frameHeight.ToString()},
                {MediaSampleAttributeKeys.KeyFrameFlag, "True"}};

            nonKeyFrameAttributes = new Dictionary<MediaSampleAttributeKeys, string> 
            { { MediaSampleAttributeKeys.FrameWidth, this._frameWidth.ToString()}, 
                {MediaSampleAttributeKeys.FrameHeight,  this._frameHeight.ToString()}};
            // FourCC is fixed at H264, and width and height repeat the values used in the
            // per-sample attributes.
            if (this.videoCodecInfo != null)
            {
                Dictionary<MediaStreamAttributeKeys, string> videoStreamAttributes = new Dictionary<MediaStreamAttributeKeys, string>();
                videoStreamAttributes[MediaStreamAttributeKeys.VideoFourCC] = "H264";
                videoStreamAttributes[MediaStreamAttributeKeys.Width] = this._frameWidth.ToString();
                videoStreamAttributes[MediaStreamAttributeKeys.Height] = this._frameHeight.ToString();
                videoStreamAttributes[MediaStreamAttributeKeys.CodecPrivateData] = this.videoCodecInfo;

                this._videoDesc = new MediaStreamDescription(MediaStreamType.Video, videoStreamAttributes);
                mediaStreamDescriptions.Add(this._videoDesc);
            }

            if (this.audioCodecInfo != null)
            {
                Dictionary<MediaStreamAttributeKeys, string> audioStreamAttributes = new Dictionary<MediaStreamAttributeKeys, string>();
                audioStreamAttributes[MediaStreamAttributeKeys.CodecPrivateData] = this.audioCodecInfo;

                this._audioDesc = new MediaStreamDescription(MediaStreamType.Audio, audioStreamAttributes);
                mediaStreamDescriptions.Add(this._audioDesc);
            }

            // Source metadata
            sourceAttributes[MediaSourceAttributesKeys.Duration] = TimeSpan.FromSeconds(0).Ticks.ToString();
            // Duration is 0 ticks and CanSeek is false.
            sourceAttributes[MediaSourceAttributesKeys.CanSeek] = false.ToString();

            ReportOpenMediaCompleted(sourceAttributes, mediaStreamDescriptions);
        }

        public void StartStreaming()
        {
            lock (this)
            {
                isStreamStarted = true;
            }
        }

        /// <summary>
        /// Each request queues one work item that blocks on the matching queue; other stream types
        /// return without reporting a sample.
        /// </summary>
        protected override void GetSampleAsync(MediaStreamType mediaStreamType)
        {
            switch (mediaStreamType)
            {
                case MediaStreamType.Video:
                    System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(getVideoSample));
                    break;

                case MediaStreamType.Audio:
                    System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(getAudioSample));
                    break;
                default:
                    return;

            }
        }

        protected void getVideoSample(object stateInfo)
        {
            retrieveSampleThread(videoBufferList, _videoDesc);

        }

        protected void getAudioSample(object stateInfo)
        {
            retrieveSampleThread(audioBufferList, _audioDesc);

        }

        /// <summary>
        /// Reports completion at the requested time without touching the queues or the timecode
        /// base.
        /// </summary>
        protected override void SeekAsync(long seekToTime)
        {
            this.ReportSeekCompleted(seekToTime);
        }

        protected override void GetDiagnosticAsync(MediaStreamSourceDiagnosticKind diagnosticKind)
        {
        }

        protected override void SwitchMediaStreamAsync(MediaStreamDescription mediaStreamDescription)
        {
        }

        /// <summary>
        /// Drops every buffered sample of both queues under the lock; the timecode base is kept.
        /// </summary>
        protected override void CloseMedia()
        {
            lock (this)
            {
                videoBufferList.Clear();
                audioBufferList.Clear();
            }
        }

        /// <summary>
        /// Only sets the flag; the file worker sees it at the top of its next record loop.
        /// </summary>
        public void closeStream()
        {
            _done = true;

        }


        /// <summary>
        /// Stores the flag and drops every buffered sample so playback resumes from newly queued
        /// frames.
        /// </summary>
        public void flipped(bool val)
        {
            _flipped = val;
            lock (this)
            {
                videoBufferList.Clear();
                audioBufferList.Clear();
            }
        }

        /******************************** private methods ********************************/

        private void retrieveSampleThread(Queue<Sample> bufferList, MediaStreamDescription mediaDesc)
        {
            // Runs on a thread-pool thread for a single sample request and ends with exactly one
            // ReportGetSampleCompleted call.
            Sample dequeuedSample = null;

            long actualTimecode = 0L;


            // Polls the queue every 4 ms until a sample at or after the shared base is held.
            while (true)
            {
                lock (this)
                {
                    if (bufferList.Count > 0)
                    {
                        dequeuedSample = bufferList.Dequeue();
                    }
                }

                if (dequeuedSample != null)
                {
                    // force timecode to start at 0 and count up in 100-ns increments
                    actualTimecode = TimeSpan.FromSeconds(dequeuedSample.frameTimecode / 1000.0).Ticks;
                    // A frame earlier than the base is discarded, and the loop tries the next one
                    // without sleeping.
                    if (timecodeOffset >= 0L)
                    {
                        if ((actualTimecode - timecodeOffset) < 0L)
                        {
                            // drop stale frames here
                            continue;
                        }
                    }
                }


                if (dequeuedSample != null)
                {
                    break;
                }


                Thread.Sleep(4);
            }

            // The first frame of either stream fixes the base, so both streams share one zero
            // point; the lock keeps a second stream from setting it again.
            lock (this)
            {
                if (timecodeOffset < 0L)
                {
                    timecodeOffset = actualTimecode;
                }
            }

            // Rebased time in 100-ns ticks; the first frame taken from either stream is reported
            // at 0.
            actualTimecode = actualTimecode - timecodeOffset;

            if (dequeuedSample.mediaType == IVHost.CONTENTTYPE_VIDEO)
            {
                lastVideoTimecode = actualTimecode;
            }

            // Audio samples keep the shared empty map.
            Dictionary<MediaSampleAttributeKeys, string> frameAttr = emptyDictionary;

            // Only video gets frame attributes; FLV_KFRAME marks a keyframe.
            if (dequeuedSample.mediaType == IVHost.CONTENTTYPE_VIDEO)
            {
                if (dequeuedSample.frameType == FLVUtils.FLV_KFRAME)
                {
                    frameAttr = this.keyFrameAttributes;
                }
                else
                {
                    frameAttr = this.nonKeyFrameAttributes;
                }
            }

            // The whole sampleBuffer is wrapped from byte 0 to its full length, with the rebased
            // tick timestamp.
            MediaStreamSample mss = new MediaStreamSample(mediaDesc, new MemoryStream(dequeuedSample.sampleBuffer), 0, dequeuedSample.sampleBuffer.Length, actualTimecode, frameAttr);
           
            ReportGetSampleCompleted(mss);
        }

        /// <summary>
        /// Sets _done false, attaches the file-reading handler and starts the worker; it returns
        /// true as soon as the worker is started.
        /// </summary>
        public bool startStreamThread()
        {
            _done = false;
            _worker.WorkerReportsProgress = true;

            _worker.DoWork += new DoWorkEventHandler(delegate(object s, DoWorkEventArgs ex)
            {
                // The worker reads Documents\video1.raw rather than _filepath.
                string root = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                string file = "video1.raw";

                string path = System.IO.Path.Combine(root, file);

                // Throws inside the worker if the file is missing; the stream is closed on every
                // way out of the worker.
                using FileStream _fs = File.OpenRead(path);
                long fileLength = _fs.Length;

                byte[] headerBuffer = new byte[8];

                while (!_done)
                {
                    // Reaching end of file ends the worker.
                    if (_fs.Position >= fileLength) return;

                    long timecode = 0;
                    int frameType = 0;
                    int szData = 0;
                    byte[] data = null;
                    string fourcc = null;

                    // Each record is a 28-byte header (4-byte fourcc, 4-byte frame type, 8-byte
                    // timecode, a further 8-byte value, 4-byte size) followed by size bytes of
                    // data. Records are read until one has fourcc vide; earlier non-video records
                    // are read and discarded.
                    do
                    {

                        _fs.Read(headerBuffer, 0, 4);
                        fourcc = BufferUtils.byteArrayToString(headerBuffer, 0, 4);
                        Debug.WriteLine("fourcc: " + fourcc);

                        _fs.Read(headerBuffer, 0, 4);
                        // This value becomes Sample.frameType and is later compared with
                        // FLVUtils.FLV_KFRAME to mark key frames.
                        frameType = BufferUtils.byteArrayToInt(headerBuffer, 0, 4, false);

                        _fs.Read(headerBuffer, 0, 8);
                        timecode = BufferUtils.byteArrayToLong(headerBuffer, 0, 8, false);
                        _fs.Read(headerBuffer, 0, 8);
                        long ntpc = BufferUtils.byteArrayToLong(headerBuffer, 0, 8, false);
                        _fs.Read(headerBuffer, 0, 4);
                        szData = BufferUtils.byteArrayToInt(headerBuffer, 0, 4, false);

                        // Zero-size records carry no payload, so data is empty for them.
                        data = new byte[szData];
                        if (szData > 0)
                        {
                            Debug.WriteLine(fourcc + " - " + frameType + " - " + timecode + " - " + fileLength + " - " + szData);

                            _fs.Read(data, 0, szData);

                            // Only video payloads get the same prefix-to-start-code rewrite that
                            // addVideoFrame performs.
                            if (fourcc.Equals("vide"))
                            {
                                int ptr = 0;

                                while (ptr <= data.Length - 4)
                                {
                                    int nalLength = BufferUtils.byteArrayToInt(data, ptr, 4, false);
                                    if (nalLength < 0 || nalLength > data.Length - ptr - 4)
                                    {
                                        break;
                                    }

                                    data[ptr + 0] = 0;
                                    data[ptr + 1] = 0;
                                    data[ptr + 2] = 0;
                                    data[ptr + 3] = 1;

                                    ptr += nalLength + 4;
                                }
                            }
                        }
                    } while (_fs.Position < _fs.Length && !fourcc.Equals("vide"));

                    // End of file ends the worker here only when the last record was not video; a
                    // last video record is queued first.
                    if (_fs.Position >= fileLength && !fourcc.Equals("vide")) return;

                    // Waits until the video queue has room below 180, polling every 5 ms. After
                    // each enqueue it sleeps 20 ms, which holds the worker to at most about 50
                    // frames a second.
                    while (true)
                    {
                        bool queued = false;

                        lock (this)
                        {
                            if (this.videoBufferList.Count < numberOfSamplesBuffer)
                            {
                                Sample codecFrame = new Sample();
                                codecFrame.sampleBuffer = data;
                                codecFrame.sampleTime = DateTime.Now;
                                codecFrame.frameTimecode = timecode;
                                codecFrame.frameType = frameType;
                                codecFrame.mediaType = IVHost.CONTENTTYPE_VIDEO;

                                videoBufferList.Enqueue(codecFrame);

                                queued = true;
                            }
                        }

                        if (queued)
                        {
                            Thread.Sleep(20);
                            break;
                        }

                        Thread.Sleep(5);
                    }
                } //while
                } //do work

            );

            // Empty handlers: the worker reports no progress, and an exception thrown in DoWork
            // surfaces only through the completed event's Error, which is not read.
            _worker.ProgressChanged += delegate(object s, ProgressChangedEventArgs ex) { return; };
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(delegate(object s, RunWorkerCompletedEventArgs ex) { return; });
            // DoWork runs on a thread-pool thread, so the reads and enqueues above happen off the
            // caller's thread.
            _worker.RunWorkerAsync();

            return true;
        }
          
    }
}
