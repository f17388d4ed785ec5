// Stand-in for Silverlight's runtime: the two multicast clients of System.Net.Sockets, on real UDP
// sockets. The join binds the local port (no address reuse, so a port in use fails the join) and
// joins the group only when the address is a multicast one.
using System.Threading.Tasks;

namespace System.Net.Sockets
{
    public class UdpAnySourceMulticastClient : IDisposable
    {
        private readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly IPAddress groupAddress;
        private readonly int localPort;

        public UdpAnySourceMulticastClient(IPAddress groupAddress, int localPort)
        {
            this.groupAddress = groupAddress;
            this.localPort = localPort;
        }

        public int ReceiveBufferSize
        {
            get { return socket.ReceiveBufferSize; }
            set { socket.ReceiveBufferSize = value; }
        }

        public IAsyncResult BeginJoinGroup(AsyncCallback callback, object state)
        {
            return Complete(Task.Factory.StartNew(s => Join(), state), callback);
        }

        public void EndJoinGroup(IAsyncResult result)
        {
            ((Task)result).GetAwaiter().GetResult();
        }

        public IAsyncResult BeginReceiveFromGroup(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            // The state argument is dropped here and in BeginReceiveFromSource, so the result's
            // AsyncState is null, unlike the Silverlight class, which hands state back through
            // AsyncState.
            return Complete(Receive(buffer, offset, count, null), callback);
        }

        public int EndReceiveFromGroup(IAsyncResult result, out IPEndPoint source)
        {
            SocketReceiveFromResult received = ((Task<SocketReceiveFromResult>)result).GetAwaiter().GetResult();
            source = (IPEndPoint)received.RemoteEndPoint;
            return received.ReceivedBytes;
        }

        public void Dispose()
        {
            socket.Dispose();
        }

        internal void Join()
        {
            socket.Bind(new IPEndPoint(IPAddress.Any, localPort));
            byte first = groupAddress.GetAddressBytes()[0];
            if (first >= 224 && first <= 239)
            {
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(groupAddress));
            }
        }

        /// <summary>
        /// Receives the next datagram; with a source address, datagrams from other senders are
        /// passed over.
        /// </summary>
        internal async Task<SocketReceiveFromResult> Receive(byte[] buffer, int offset, int count, IPAddress sourceAddress)
        {
            while (true)
            {
                SocketReceiveFromResult received = await socket.ReceiveFromAsync(new ArraySegment<byte>(buffer, offset, count), SocketFlags.None, new IPEndPoint(IPAddress.Any, 0));
                if (sourceAddress == null || ((IPEndPoint)received.RemoteEndPoint).Address.Equals(sourceAddress))
                {
                    return received;
                }
            }
        }

        internal static IAsyncResult Complete(Task task, AsyncCallback callback)
        {
            if (callback != null)
            {
                task.ContinueWith(t => callback(t));
            }
            return task;
        }
    }

    public class UdpSingleSourceMulticastClient : IDisposable
    {
        private readonly UdpAnySourceMulticastClient client;
        private readonly IPAddress sourceAddress;

        public UdpSingleSourceMulticastClient(IPAddress sourceAddress, IPAddress groupAddress, int localPort)
        {
            this.sourceAddress = sourceAddress;
            client = new UdpAnySourceMulticastClient(groupAddress, localPort);
        }

        public int ReceiveBufferSize
        {
            get { return client.ReceiveBufferSize; }
            set { client.ReceiveBufferSize = value; }
        }

        public IAsyncResult BeginJoinGroup(AsyncCallback callback, object state)
        {
            return client.BeginJoinGroup(callback, state);
        }

        public void EndJoinGroup(IAsyncResult result)
        {
            client.EndJoinGroup(result);
        }

        public IAsyncResult BeginReceiveFromSource(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return UdpAnySourceMulticastClient.Complete(client.Receive(buffer, offset, count, sourceAddress), callback);
        }

        public int EndReceiveFromSource(IAsyncResult result, out int sourcePort)
        {
            IPEndPoint source;
            int received = client.EndReceiveFromGroup(result, out source);
            sourcePort = source.Port;
            return received;
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
