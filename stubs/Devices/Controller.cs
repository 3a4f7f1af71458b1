/*
 * Stand-in for the building-automation controller device. On 127.0.0.1 it answers each SSDP
 * search on UDP 1900 to its sender, and each broadcast line on UDP 7070 to the sender's address
 * on port 7071, once for each name, in the forms the finder reads.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Devices
{
    public static class Controller
    {
        public static void Start(string[] names)
        {
            _ = Answer(new UdpClient(new IPEndPoint(IPAddress.Loopback, 1900)), names, (name, sender) => (
                "HTTP/1.1 200 OK\r\nSERVER: Dalnetix Miniserver" + name + "UPnP/1.0\r\nLOCATION: http://127.0.0.1/upnp.xml\r\n\r\n", sender));
            _ = Answer(new UdpClient(new IPEndPoint(IPAddress.Loopback, 7070)), names, (name, sender) => (
                "LoxLIVE: " + name + "127.0.0.1:80 \r\n", new IPEndPoint(sender.Address, 7071)));
        }

        static async Task Answer(UdpClient udp, string[] names, Func<string, IPEndPoint, (string text, IPEndPoint to)> answer)
        {
            while (true)
            {
                var request = await udp.ReceiveAsync();
                foreach (var name in names)
                {
                    var (text, to) = answer(name, request.RemoteEndPoint);
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    await udp.SendAsync(bytes, bytes.Length, to);
                }
            }
        }
    }
}
