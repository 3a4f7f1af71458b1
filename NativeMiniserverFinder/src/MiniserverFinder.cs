/*
 * Searches for controllers in two ways, started together on one background task. One sends an SSDP
 * request to the multicast group and reads replies in a repeating receive loop. The other sends a
 * broadcast line through Windows Runtime datagram sockets and reads replies on a separate
 * listening port. Both cut the name and address out of matching replies with extractInfo and pass
 * them to the found callback on the main view's UI dispatcher. They share one cancellation source:
 * startFinder creates it and stopFinder signals it, which ends the receive loop and disposes the
 * broadcast sockets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Text;
using Windows.Foundation.Metadata;
using System.Threading.Tasks;
using System.IO;

namespace NativeMiniserverFinder
{
    [Windows.Foundation.Metadata.MarshalingBehavior(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.Threading(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.Version(16777216u)]
    [Windows.Foundation.Metadata.Activatable(16777216u)]
    internal sealed class MiniserverFinder : IMSFinderClass
    {
        /// <summary>
        /// Each startFinder or setLogCallback call replaces the earlier handler.
        /// </summary>
        FoundMSCallback foundCallback;
        JSLogCallback logJSCallback;
        /// <summary>
        /// Created anew by each startFinder call; the search code reads it through this field when
        /// it checks or waits for cancellation.
        /// </summary>
        private System.Threading.CancellationTokenSource searchCancellation;

        const int TIMEOUT_MILLISECONDS = 5000;
        const int MAX_BUFFER_SIZE = 2048;
        const int RESPONSE_BUFFER_LEN = 1024;
        static readonly string SSDP_MULTICAST_IP = Environment.GetEnvironmentVariable("SSDP_MULTICAST_IP") ?? "239.255.255.250";
        const int SSDP_MULTICAST_PORT = 1900;
        const int UDP_BROADCAST_SEND_PORT = 7070;
        const int UDP_BROADCAST_LISTEN_PORT = 7071;

        public void setLogCallback(JSLogCallback lcallback)
        {
            logJSCallback = lcallback;
        }

        public void LogToJS(string msg)
        {
            // The outer Task.Run lets LogToJS return without waiting while the dispatcher runs the
            // log callback on the UI thread.
            Task.Run(async () =>
            {
                await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                {
                    logJSCallback?.Invoke("NativeMiniserverFinder: " + msg);
                });
            });
        }

        public void startFinder(FoundMSCallback callback)
        {
            searchCancellation = new System.Threading.CancellationTokenSource();

            try
            {
                // The handler is set before the search task starts, so it is in place when the
                // first reply arrives.
                foundCallback = callback;

                // Once the task is running, the token does nothing by itself; only the explicit
                // cancellation checks in the search methods stop the work.
                Task.Run(async () =>
                {
                    try
                    {
                        // Returns as soon as the send is started, so the broadcast search begins
                        // at once; a synchronous throw here skips the broadcast search.
                        MulticastSearch();

                        await BrodcastSearch();
                    }
                    catch (Exception err)
                    {
                        LogToJS("Error, couldn't find Miniservers! " + err.Message);
                    }
                }, searchCancellation.Token);
            }
            catch (Exception err)
            {
                // Covers exceptions thrown while creating or starting the task, not those inside
                // it.
                LogToJS("Error, couldn't find Miniservers! " + err.Message);
            }
        }

        public void stopFinder(StopSearchCallback callback)
        {
            if (searchCancellation != null)
                searchCancellation.Cancel();
            // Reports true whether or not a search was running.
            callback.Invoke(true);
        }

        private void MulticastSearch()
        {
            // Port 0 lets the system choose a local port; the same endpoint seeds the receive
            // arguments, whose RemoteEndPoint a receive sets to the sender.
            IPEndPoint remote_end_point = new IPEndPoint(IPAddress.Any, 0);
            IPEndPoint broadcast_end_point = new IPEndPoint(IPAddress.Parse(SSDP_MULTICAST_IP), SSDP_MULTICAST_PORT);
            //Create the socket and send a message
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(remote_end_point);

            SocketAsyncEventArgs socketEventArgs = new SocketAsyncEventArgs();
            socketEventArgs.RemoteEndPoint = broadcast_end_point;

            // In SSDP, MX:3 asks responders to spread their replies over up to three seconds.
            string request = "M-SEARCH LoxLIVE HTTP/1.1\r\n"
              + "HOST:" + SSDP_MULTICAST_IP + ":" + SSDP_MULTICAST_PORT + "\r\n"
              + "MAN:\"ssdp:discover\"\r\n"
              + "ST:ssdp:all\r\n"
              + "MX:3\r\n\r\n";

            byte[] sendBuffer = Encoding.UTF8.GetBytes(request);

            socketEventArgs.SetBuffer(sendBuffer, 0, sendBuffer.Length);

            byte[] receiveBuffer = new byte[RESPONSE_BUFFER_LEN];
            var rcvAsync = new SocketAsyncEventArgs();
            rcvAsync.RemoteEndPoint = remote_end_point;
            rcvAsync.SetBuffer(receiveBuffer, 0, receiveBuffer.Length);
            // Declared as null first so the lambda can refer to itself when it unsubscribes.
            EventHandler<SocketAsyncEventArgs> Complete = null;
            Complete = (rcvS, rcvE) =>
                {
                    Task.Run(async () =>
                    { 
                        // Only BytesTransferred bytes are decoded, because the shared buffer may
                        // hold bytes from a longer earlier reply.
                        string response = Encoding.UTF8.GetString(receiveBuffer, 0, rcvE.BytesTransferred);
                        if (response.Contains("Dalnetix"))
                        {
                            var msName = extractInfo(response, "Dalnetix Miniserver", "UPnP");
                            var loc = extractInfo(response, "LOCATION:", Environment.NewLine);
                            var ipAddress = extractInfo(loc, "http://", "/upnp.xml");

                            await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                            {
                                foundCallback?.Invoke(msName, ipAddress);
                            });
                        }

                        // Cancellation is checked only after a reply arrives; otherwise the next
                        // receive is posted and the loop continues.
                        if (searchCancellation.IsCancellationRequested)
                        { 
                            rcvAsync.Completed -= Complete;
                            searchCancellation.Token.ThrowIfCancellationRequested();
                        }
                        else if (!socket.ReceiveFromAsync(rcvAsync))
                            Complete(socket, rcvAsync);
                    });
                };
            
            rcvAsync.Completed += Complete;
            // Cancellation also closes the socket, so a receive still waiting for a reply ends.
            searchCancellation.Token.Register(() => { rcvAsync.Completed -= Complete; socket.Close(); });

            socketEventArgs.Completed += (rcvS, rcvE) =>
                {
                   // The first receive is posted only after the request has been sent.
                   if (!socket.ReceiveFromAsync(rcvAsync))
                       Complete(socket, rcvAsync);
                };
            if (!socket.SendToAsync(socketEventArgs) && !socket.ReceiveFromAsync(rcvAsync))
                Complete(socket, rcvAsync);
        }
        
        private async Task BrodcastSearch()
        {
            // The line goes to the limited broadcast address on the send port, and replies are
            // expected on the local listen port.
            await SendMessageViaUDP("Anyone out there?", new Windows.Networking.HostName(Environment.GetEnvironmentVariable("UDP_BROADCAST_IP") ?? IPAddress.Broadcast.ToString()), UDP_BROADCAST_SEND_PORT.ToString(), UDP_BROADCAST_LISTEN_PORT.ToString(),
                async (message, remoteHost) =>
                    {
                        if (message.Contains("LoxLIVE"))
                        {
                            var ipAddress = remoteHost.ToString();
                            var msName = extractInfo(message, "LoxLIVE: ", ipAddress);
                            var subip = extractInfo(message, ipAddress, " ");
                            ipAddress = string.Format("{0}{1}", ipAddress, subip);
                            await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                            {
                                foundCallback?.Invoke(msName, ipAddress);
                            });
                        }
                    });
        }

        private async Task SendMessageViaUDP(string message, Windows.Networking.HostName remoteHost, string remotePort, string localListenPort, Action<string, Windows.Networking.HostName> messageReceived)
        {
            using (var udpSendSocket = new Windows.Networking.Sockets.DatagramSocket())
            {
                // Kept outside the using block, so it stays bound after this method returns until
                // cancellation disposes it.
                var udpRcvSocket = new Windows.Networking.Sockets.DatagramSocket();
                await udpRcvSocket.BindServiceNameAsync(localListenPort);
                udpRcvSocket.MessageReceived += async (sender, args) =>
                    {
                        // Only the first line of each datagram is read.
                        string msg = await new StreamReader(args.GetDataStream().AsStreamForRead()).ReadLineAsync();
                        messageReceived(msg, args.RemoteAddress);
                    };

                Task.Run(() => {
                    // Blocks a pool thread until stopFinder cancels, then disposes both sockets,
                    // which stops further replies.
                    searchCancellation.Token.WaitHandle.WaitOne();

                    if (udpSendSocket != null && udpRcvSocket != null)
                    {
                        udpSendSocket.Dispose();
                        udpRcvSocket.Dispose();
                    }
                });

                var stream = (await udpSendSocket.GetOutputStreamAsync(remoteHost, remotePort)).AsStreamForWrite();
                var writer = new StreamWriter(stream);
                await writer.WriteLineAsync(message);
                await writer.FlushAsync();
            }
        }

        /// <summary>
        /// Returns the text between the first occurrence of from and the next occurrence of to
        /// after it, or "" if either is missing. For example, ("x[ab]y", "[", "]") gives "ab".
        /// </summary>
        private string extractInfo(string response, string from, string to)
        {
            int fromIdx = response.IndexOf(from);
            if (fromIdx == -1)
                return "";
            fromIdx += from.Length;
            string fromSubs = response.Remove(0, fromIdx);
            int toIdx = fromSubs.IndexOf(to);
            if (toIdx == -1)
                return "";

            return fromSubs.Substring(0, toIdx);
        }
    }
}
