/*
 * Stand-in for the Windows Runtime host names and datagram sockets, over real UDP sockets:
 * broadcast is allowed, BindServiceNameAsync binds the port on all addresses and raises
 * MessageReceived for each datagram until Dispose.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName(string hostName)
    {
        public override string ToString() => hostName;
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class DatagramSocketMessageReceivedEventArgs
    {
        readonly byte[] data;

        internal DatagramSocketMessageReceivedEventArgs(UdpReceiveResult received)
        {
            data = received.Buffer;
            RemoteAddress = new HostName(received.RemoteEndPoint.Address.ToString());
        }

        public HostName RemoteAddress { get; }

        public IInputStream GetDataStream() => new DatagramStream(data);
    }

    public sealed class DatagramSocket : IDisposable
    {
        readonly UdpClient udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };

        public event Action<DatagramSocket, DatagramSocketMessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// The port has to be given as digits here, because it is parsed with int.Parse and a name
        /// such as "http" throws, whereas the Windows Runtime socket also binds by service name.
        /// </summary>
        public Task BindServiceNameAsync(string localServiceName)
        {
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, int.Parse(localServiceName)));
            _ = ReceiveAll();
            return Task.CompletedTask;
        }

        async Task ReceiveAll()
        {
            try
            {
                while (true)
                {
                    var received = await udp.ReceiveAsync();
                    MessageReceived?.Invoke(this, new DatagramSocketMessageReceivedEventArgs(received));
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        public Task<IOutputStream> GetOutputStreamAsync(HostName remoteHostName, string remoteServiceName)
        {
            int port = int.Parse(remoteServiceName);
            return Task.FromResult<IOutputStream>(new DatagramStream(bytes => udp.Send(bytes, bytes.Length, remoteHostName.ToString(), port)));
        }

        public void Dispose() => udp.Dispose();
    }
}
