using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Controls;
using MediaStreamSrcBrivavanMulticast.Classes;
using Xunit;

// The capture-file tests set HOME for the whole process, and the receiver tests time their waits,
// so tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MediaStreamSrcBrivavanMulticast.Tests
{
    /// <summary>
    /// A MulticastReceiver joined as the example joins it, on a free loopback port, with the
    /// events it raised.
    /// </summary>
    public class ReceiverRun
    {
        /// <summary>
        /// Frames of the sample that reach the player: all but the last of each stream, and the
        /// first audio frame when video comes first.
        /// </summary>
        public const int SampleFrames = 124 + 235;

        public readonly MulticastReceiver receiver = new MulticastReceiver();
        public readonly MediaElement player = new MediaElement();
        public readonly List<string> events = new List<string>();
        public readonly int port;
        private readonly ManualResetEventSlim joined = new ManualResetEventSlim();

        static ReceiverRun()
        {
            // Each played source leaves its sample requests waiting on pool threads.
            ThreadPool.SetMinThreads(64, 64);
        }

        public ReceiverRun(string sourceAddress = null, int port = 0)
        {
            this.port = port > 0 ? port : FreePort();
            receiver.setMediaPlayer(player);
            receiver.BeginJoinGroup += (address, streamPort) => Add("begin " + address + ":" + streamPort);
            receiver.EndJoinGroup += (address, streamPort, isSuccessful, errorStr) =>
            {
                Add("end " + isSuccessful + " " + errorStr);
                joined.Set();
            };
            receiver.ReceivedFirstPacket += () => Add("first packet");
            Dictionary<string, string> parameters = new Dictionary<string, string> { { "streamAddress", "127.0.0.1:" + this.port } };
            if (sourceAddress != null)
            {
                parameters["sourceAddress"] = sourceAddress;
            }
            receiver.init(parameters);
            joined.Wait(5000);
        }

        public List<string> Events()
        {
            lock (events)
            {
                return new List<string>(events);
            }
        }

        public void Send(IEnumerable<byte[]> datagrams, string from = "127.0.0.1")
        {
            using (UdpClient sender = new UdpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
            {
                foreach (byte[] datagram in datagrams)
                {
                    sender.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// The player's samples once it has count of them and no more came for 200 ms, or after
        /// ten seconds.
        /// </summary>
        public IList<MediaElement.ReceivedSample> WaitForSamples(int count = SampleFrames)
        {
            int last = -1;
            for (int i = 0; i < 100 && (player.Samples.Count < count || player.Samples.Count != last); i++)
            {
                last = player.Samples.Count;
                Thread.Sleep(100);
            }
            return player.Samples;
        }

        public static int FreePort()
        {
            using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
        }

        private void Add(string text)
        {
            lock (events)
            {
                events.Add(text);
            }
        }
    }
}
