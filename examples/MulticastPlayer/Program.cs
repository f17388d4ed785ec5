/*
 * Plays a transport-stream file through MulticastReceiver over loopback and prints what the
 * MediaElement it feeds has collected. Main hooks the receiver's join events and calls init with
 * the stream address. It then blocks on an event that the EndJoinGroup handler sets, so no
 * datagram is sent before the receiver has joined. After that it sends the file from a UdpClient,
 * polls the player's sample count until it stops changing, and prints each declared stream's
 * attributes and a summary of its samples before calling stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using MediaStreamSrcBrivavanMulticast.Classes;

namespace MulticastPlayer
{
    /// <summary>
    /// Plays a .ts file through MulticastReceiver: joins 127.0.0.1:PORT, sends the file there as
    /// datagrams of seven TS packets, as the stream's sender would, and prints what the player got.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: MulticastPlayer FILE.ts [PORT]");
                return 2;
            }
            byte[] file = File.ReadAllBytes(args[0]);
            // With no second argument the port is 5004; an argument that is not a number makes
            // int.Parse throw.
            int port = args.Length > 1 ? int.Parse(args[1]) : 5004;

            MulticastReceiver receiver = new MulticastReceiver();
            MediaElement player = new MediaElement();
            receiver.setMediaPlayer(player);
            ManualResetEventSlim joined = new ManualResetEventSlim();
            bool joinedOk = false;
            receiver.BeginJoinGroup += (address, streamPort) => Console.WriteLine("BeginJoinGroup " + address + ":" + streamPort);
            receiver.EndJoinGroup += (address, streamPort, isSuccessful, errorStr) =>
            {
                Console.WriteLine("EndJoinGroup " + address + ":" + streamPort + " " + isSuccessful + " " + errorStr);
                // joinedOk is written before Set, so the main thread sees the handler's value once
                // Wait returns true.
                joinedOk = isSuccessful;
                joined.Set();
            };
            receiver.ReceivedFirstPacket += () => Console.WriteLine("ReceivedFirstPacket");
            receiver.init(new Dictionary<string, string> { { "streamAddress", "127.0.0.1:" + port } });
            // Returns 1 when EndJoinGroup reported failure or did not arrive within 5000 ms.
            if (!joined.Wait(5000) || !joinedOk)
            {
                return 1;
            }

            using (UdpClient sender = new UdpClient())
            {
                IPEndPoint target = new IPEndPoint(IPAddress.Loopback, port);
                // Each datagram is 7 * 188 = 1316 bytes, seven 188-byte TS packets, and the last
                // one takes the rest; a 2000-byte file gives 1316 and then 684.
                for (int i = 0; i < file.Length; i += 7 * 188)
                {
                    sender.Send(new ReadOnlySpan<byte>(file, i, Math.Min(7 * 188, file.Length - i)), target);
                    // The 5 ms pause spaces the datagrams out instead of sending the whole file in
                    // one burst that a UDP receive buffer could drop.
                    Thread.Sleep(5);
                }
            }

            // Waits, at most 20 s, until no sample has come for one second.
            int count = -1;
            // count starts at -1, so the first pass always runs; each later pass compares the
            // count with the one taken a second earlier.
            for (int waited = 0; waited < 20 && player.Samples.Count != count; waited++)
            {
                count = player.Samples.Count;
                Thread.Sleep(1000);
            }

            IList<MediaElement.ReceivedSample> samples = player.Samples;
            foreach (MediaStreamDescription stream in player.Streams)
            {
                Console.WriteLine(stream.Type + ": " + string.Join(", ", stream.MediaAttributes.Select(a => a.Key + "=" + a.Value)));
                List<MediaElement.ReceivedSample> own = samples.Where(s => s.Type == stream.Type).ToList();
                if (own.Count == 0)
                {
                    Console.WriteLine("  no samples");
                    continue;
                }
                // A sample counts as a key frame when its attribute dictionary holds KeyFrameFlag,
                // whatever the value.
                int keyFrames = own.Count(s => s.Attributes.ContainsKey(MediaSampleAttributeKeys.KeyFrameFlag));
                Console.WriteLine("  samples: " + own.Count + ", key frames: " + keyFrames
                    + ", timestamps: " + own[0].Timestamp + " to " + own[own.Count - 1].Timestamp
                    + ", first bytes: " + Convert.ToHexString(own[0].Bytes, 0, Math.Min(8, own[0].Bytes.Length)));
            }
            receiver.stop();
            return 0;
        }
    }
}
