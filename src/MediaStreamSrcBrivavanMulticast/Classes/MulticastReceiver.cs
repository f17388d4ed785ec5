/*
 * Joins a UDP multicast group, either any-source or single-source, and reads datagrams one at a
 * time. Each datagram goes to an MPEG-TS depacketizer, and the resulting frames go to a
 * MediaStreamSourceMulticast that a MediaElement plays. init parses the parameters, builds the RTP
 * context, stream, track and depacketizer, and starts the join. BeginReceiveCallback finishes the
 * join and starts readSocket, and each ReceiveCallback handles one datagram and then queues the
 * next read. The object registers itself as the stream's frame receiver and takes codec configs
 * through onCodecConfig and frames through onMediaFrame. clientLock guards the shared state, and
 * UI work is queued through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MediaStreamSrcBrivavanMulticast.Model;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;

namespace MediaStreamSrcBrivavanMulticast.Classes
{
    public class MulticastReceiver : IMediaFrameReceiver
    {
        /// <summary>
        /// Guards the clients, the flags, streamSource and player across socket callbacks and calls
        /// to the public methods.
        /// </summary>
        private Object clientLock = new Object();
        /// <summary>
        /// Only stop clears this flag. Once it is false, readSocket disposes the clients instead of
        /// queuing another read.
        /// </summary>
        private bool running = true;
        /// <summary>
        /// init sets at most one of the two clients. Both being null means the receiver has not
        /// joined yet, init failed, or it has already stopped.
        /// </summary>
        private UdpAnySourceMulticastClient clientAny = null;
        private UdpSingleSourceMulticastClient clientSingle = null;
        private Thread thread = null;
        private MediaStreamSourceMulticast streamSource = new MediaStreamSourceMulticast();
        private RTPContext rtpContext = null;
        private RTPDePacketizerItem depacketizerItem = null;
        private RTPStream rtpStream = null;
        private RTPTrack rtpTrack = null;
        private RTPDePacketizerMPEGTS depacketizer = null;
        private MediaElement player = null;
        /// <summary>
        /// Set as soon as startPlayer queues SetSource and never reset, so the source is handed to
        /// the player at most once.
        /// </summary>
        private bool playerStarted = false;
        /// <summary>
        /// Each flag turns true on the first codec config of its type. Later configs of that type
        /// are ignored, and frames of that type are dropped until the flag is set.
        /// </summary>
        private bool haveVideoConfig = false;
        private bool haveAudioConfig = false;

        #region HandlerEvents

        public delegate void BeginJoinGroupDelegate(string streamAddress, int streamPort);
        public delegate void EndJoinGroupDelegate(string streamAddress, int streamPort, bool isSuccessful, string errorStr);
        public delegate void ReceivedFirstPacketDelegate();

        public event BeginJoinGroupDelegate BeginJoinGroup;
        public event EndJoinGroupDelegate EndJoinGroup;
        public event ReceivedFirstPacketDelegate ReceivedFirstPacket;

        #endregion HandlerEvents

        /// <summary>
        /// Lets ReceivedFirstPacket fire only for the first non-empty datagram.
        /// </summary>
        bool isFirstPacket = true;
        

        /// <summary>
        /// This default applies when init gets no streamAddress. A ":port" suffix on the address
        /// replaces streamPort.
        /// </summary>
        private string streamAddress = "239.1.1.1";
        /// <summary>
        /// A non-null value selects single-source multicast from this sender.
        /// </summary>
        private string sourceAddress = null;        
        private int streamPort = 1234;
        
        
        public MediaStreamSource getMediaSteramSource()
        {
            lock (clientLock)
            {
                return streamSource;
            }
        }

        public void setMediaPlayer(MediaElement player)
        {
            lock (clientLock)
            {
                this.player = player;
            }
        }

        public void onMediaFrame(RTPTrack rtpTrack, int mediaType, int codec, int frameType, long timecode, byte[] buffer, int offset, int len)
        {
            lock (clientLock)
            {
                // streamSource is null after stop, so frames that arrive later are dropped.
                if (streamSource != null)
                {
                    // Frames that arrive before the config for their media type are discarded.
                    if (mediaType == IVHost.CONTENTTYPE_VIDEO && haveVideoConfig == true)
                    {
                        streamSource.addVideoFrame(frameType, timecode, buffer, offset, len);
                    }
                    else if (mediaType == IVHost.CONTENTTYPE_AUDIO && haveAudioConfig == true)
                    {
                        streamSource.addAudioFrame(timecode, buffer, offset, len);
                    }

                    // The start check runs after every frame, whether kept or not. It waits until
                    // every published track has its config and the source reports a full buffer.
                    if (playerStarted == false && configIsReady() && streamSource.isBufferFull())
                    {
                        startPlayer();
                    }
                }
            }
        }

        private bool configIsReady()
        {
            bool ret = false;
            
            // A null stream gives false. Example: audio codec -1 and video codec 7 with
            // haveVideoConfig true gives true; audio codec 10 without an audio config yet gives
            // false.
            IMediaStream stream = rtpStream.getStream();
            if (stream != null)
            {
                int publishAudioCodecId = stream.getPublishAudioCodecId();
                int publishVideoCodecId = stream.getPublishVideoCodecId();
                ret =
                    (publishVideoCodecId == -1 || haveVideoConfig == true) &&
                    (publishAudioCodecId == -1 || haveAudioConfig == true);
            }

            return ret;
        }

        public void onCodecConfig(RTPTrack rtpTrack, int mediaType, int codec, byte[] buffer, int offset, int len)
        {
            lock (clientLock)
            {
                if (mediaType == IVHost.CONTENTTYPE_VIDEO)
                {
                    // Only the first video config counts. The frame size comes from decodeAVCC,
                    // and the parameter parts are rebuilt into the private data the source takes.
                    if (haveVideoConfig == false)
                    {
                        // decodeAVCC takes a whole array, so the span at offset is copied into an
                        // array of exact length.
                        byte[] avcc = new byte[len];
                        Array.Copy(buffer, offset, avcc, 0, len);
                        H264CodecConfigInfo config = H264Utils.decodeAVCC(avcc);
                        if (config != null)
                        {
                            streamSource.setVideoFrameWidth(config.getFrameWidth());
                            streamSource.setVideoFrameHeight(config.getFrameHeight());
                        }

                        H264CodecConfigParts configs = H264Utils.breakApartAVCC(buffer, offset, len);
                        if (configs != null)
                        {
                            byte[] configBytes = H264Utils.configPartsToSmoothPrivateData(configs);
                            if (configBytes != null)
                            {
                                // The player takes the SPS and PPS behind start codes, as hex.
                                String codecInfo = BufferUtils.encodeHexString(configBytes);
                                streamSource.setVideoCodecInfo(codecInfo);
                            }
                        }

                        // Set even when either decode step gave null, so no later video config is
                        // tried.
                        haveVideoConfig = true;                        
                    }
                }
                else if (mediaType == IVHost.CONTENTTYPE_AUDIO)
                {
                    if (haveAudioConfig == false)
                    {
                        // The AAC config is converted by AACUtils and handed to the source as a
                        // hex string.
                        byte[] audioCodecInfo = AACUtils.codecConfigToWaveFormatEX(buffer, offset, len);
                        String codecInfo = BufferUtils.encodeHexString(audioCodecInfo);
                        streamSource.setAudioCodecInfo(codecInfo);
                        haveAudioConfig = true;
                    }
                }
            }
        }

        public void startPlayer()
        {
            lock (clientLock)
            {
                // Without a player, nothing happens and playerStarted stays false, so the next
                // full-buffer frame tries again.
                if (player != null)
                {
                    if (playerStarted == false)
                    {
                        // SetSource is queued to the UI dispatcher. playerStarted is set before
                        // the queued call runs, so frames that arrive meanwhile do not queue it a
                        // second time.
                        Deployment.Current.Dispatcher.BeginInvoke(() => 
                        {
                            player.SetSource(streamSource);
                        });    
                        
                        playerStarted = true; 
                    }
                }
            }
        }

        /// <summary>
        /// Finishes the join on whichever client exists, raises its receive buffer to 1048576
        /// bytes, reports the result on the UI thread and, on success, queues the first read.
        /// </summary>
        private void BeginReceiveCallback(IAsyncResult result)
        {
            lock (clientLock)
            {
                bool success = true;
                try
                {
                    if (clientAny != null)
                    {
                        clientAny.EndJoinGroup(result);
                        clientAny.ReceiveBufferSize = 1048576;                        
                    }

                    if (clientSingle != null)
                    {
                        clientSingle.EndJoinGroup(result);                        
                        clientSingle.ReceiveBufferSize = 1048576;
                    }
                }
                catch (Exception)
                {
                    // Any failure in ending the join or setting the buffer counts as a failed
                    // join. No read is queued, so the receiver stays idle.
                    success = false;
                }

                if (success == true)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {                        
                        EndJoinGroup(streamAddress, streamPort, true, "");                                            
                    });

                    //now that we've joined the group successfully, start reading the socket

                    readSocket();
                    
                }
                else
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        EndJoinGroup(streamAddress, streamPort, false, "Error connecting to multicast stream");                        
                    });                    
                }
            }
        }       

        /// <summary>
        /// Reads the addresses from parameters, splits an optional port off the stream address,
        /// wires the RTP pipeline and starts an asynchronous join. Any failure clears both clients
        /// and rethrows.
        /// </summary>
        public void init(IDictionary<string, string> parameters)
        {
            try
            {
                if (parameters.ContainsKey("streamAddress"))
                {
                    this.streamAddress = parameters["streamAddress"];    
                }

                if (parameters.ContainsKey("sourceAddress"))
                {
                    this.sourceAddress = parameters["sourceAddress"];
                }

                int index = streamAddress.IndexOf(":");
                if (index >= 0)
                {
                    try
                    {
                        this.streamPort = int.Parse(this.streamAddress.Substring(index + 1));
                    }
                    catch (Exception)
                    {                        
                    }

                    this.streamAddress = this.streamAddress.Substring(0, index);                    
                }

                // The track and the stream are linked both ways, and this object becomes the
                // stream's frame receiver before the depacketizer starts on that track.
                this.rtpContext = new RTPContext();
                this.depacketizerItem = new RTPDePacketizerItem();
                this.rtpStream = new RTPStream();
                this.rtpTrack = new RTPTrack("mpegts-transport");
                this.rtpTrack.setStream(rtpStream);
                this.rtpStream.addTrackInternal(this.rtpTrack);
                this.rtpStream.setFrameReceiver(this);
                this.depacketizer = new RTPDePacketizerMPEGTS();
                this.depacketizer.init(rtpContext, depacketizerItem);
                this.depacketizer.startup(rtpTrack);

                // Raised on the caller's thread, before any client exists.
                BeginJoinGroup(streamAddress, streamPort);

                // Both addresses must parse as IP addresses, or IPAddress.Parse throws and the
                // catch below runs.
                if (sourceAddress != null)
                {
                    clientSingle = new UdpSingleSourceMulticastClient(IPAddress.Parse(sourceAddress), IPAddress.Parse(streamAddress), streamPort);
                }
                else
                {
                    clientAny = new UdpAnySourceMulticastClient(IPAddress.Parse(streamAddress), streamPort);
                }

                if (clientAny != null)
                {
                    clientAny.BeginJoinGroup(BeginReceiveCallback, null);
                }

                if (clientSingle != null)
                {
                    clientSingle.BeginJoinGroup(BeginReceiveCallback, null);
                }
            }
            catch (Exception ex)
            {
                // With both clients null, ReceiveCallback and readSocket return early.
                clientAny = null;
                clientSingle = null;
                throw ex;
            }
        }

        /// <summary>
        /// Sets running to false and has readSocket dispose the clients. The stream, socket and
        /// player are closed here only if playback had started, and each close ignores its own
        /// failure.
        /// </summary>
        public void stop()
        {
            lock (clientLock)
            {
                running = false;
                // Before playback starts, stop only changes the flag and the source reference and
                // then lets readSocket dispose the clients.
                if (playerStarted)
                {
                    try
                    {
                        streamSource.closeStream();
                    }
                    catch (Exception)
                    { 
                    }

                    if (clientAny!= null)
                    {
                        try
                        {
                            clientAny.EndJoinGroup(null);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (clientSingle!= null)
                    {
                        try
                        {
                            clientSingle.EndJoinGroup(null);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    try
                    {
                        player.Stop();
                    }
                    catch (Exception)
                    { 
                    }

                }

                // With the source gone, onMediaFrame ignores later frames and getMediaSteramSource
                // returns null.
                streamSource = null;
                // Monitor locks are reentrant, so readSocket can take clientLock again here. With
                // running false, the call disposes and clears the clients.
                readSocket();
            }
        }

        /// <summary>
        /// Ends one pending receive, raises ReceivedFirstPacket once, passes the datagram to the
        /// depacketizer, and then queues the next read after releasing the lock.
        /// </summary>
        private void ReceiveCallback(IAsyncResult result)
        {            
            int bytesReceived = 0;

            lock (clientLock)
            {
                // After the clients have been cleared, the callback ends without queuing another
                // read, which ends the loop.
                if (clientAny == null && clientSingle == null)
                {
                    return;
                }

                try
                {
                    if (clientAny != null)
                    {
                        IPEndPoint endPt;
                        bytesReceived = clientAny.EndReceiveFromGroup(result, out endPt);
                    }

                    if (clientSingle != null)
                    {
                        int endPt;
                        bytesReceived = clientSingle.EndReceiveFromSource(result, out endPt);
                    }                    
                }
                catch (Exception)
                {
                    // A failed receive is skipped like a datagram that fails to parse, and the
                    // next read is still queued.
                }

                if (bytesReceived > 0)
                {                    
                    if (isFirstPacket == true)
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            ReceivedFirstPacket();
                        });

                        isFirstPacket = false;
                    }

                    try
                    {
                        // Parse errors are swallowed so that one bad datagram does not stop the
                        // read loop. The data always starts at offset 0 of receiveBuffer.
                        depacketizer.handleRTPPacket(null, rtpTrack, receiveBuffer, 0, bytesReceived);
                    }
                    catch (Exception)
                    { 
                    }
                }
            }

            // Runs even when bytesReceived is 0, so the loop goes on. Only readSocket ends it,
            // once running is false or the clients are gone.
            readSocket();
        }

        /// <summary>
        /// Holds the datagram for the pending read. readSocket assigns a new array before each
        /// read.
        /// </summary>
        byte[] receiveBuffer;

        public void readSocket()
        {
            // Each read accepts at most 1600 bytes.
            int bufferSize = 1600;

            lock (clientLock)
            {
                if (clientAny == null && clientSingle == null)
                {
                    return;
                }

                // Stopping is finished here, from stop or the receive path, by disposing both
                // clients and clearing them so later callbacks return early.
                if (!running)
                {
                    if (clientAny != null)
                    {
                        clientAny.Dispose();
                    }

                    clientAny = null;


                    if (clientSingle != null)
                    {
                        clientSingle.Dispose();
                    }

                    clientSingle = null;

                    return;
                }
            }

            receiveBuffer = new byte[bufferSize];

            if (clientAny != null)
            {
                clientAny.BeginReceiveFromGroup(receiveBuffer, 0, bufferSize, ReceiveCallback, null);
            }

            if (clientSingle != null)
            {
                clientSingle.BeginReceiveFromSource(receiveBuffer, 0, bufferSize, ReceiveCallback, null);
            }
        }
    }
}
