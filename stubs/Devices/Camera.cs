/*
 * Stand-in for a network camera on 127.0.0.1, serving the given JPEG files in turn:
 * "/?action=stream" as multipart/x-mixed-replace, "/" as multipart/mixed, "/?action=snapshot"
 * as one picture; with a user, a Basic login is asked for. Content-Length is the last header of
 * each part and of a snapshot. Several connections are served at once.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Devices
{
    public sealed class Camera
    {
        const string Boundary = "cameraframeboundary";
        readonly byte[][] files;
        readonly string login;
        readonly TcpListener listener;
        int nextSnapshot = 0;

        public Camera(byte[][] files, int port = 0, string user = null, string password = null)
        {
            this.files = files;
            login = user == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = AcceptAll();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        async Task AcceptAll()
        {
            while (true)
                _ = Serve(await listener.AcceptTcpClientAsync());
        }

        async Task Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string[] request = (await reader.ReadLineAsync() ?? "").Split(' ');
                    string path = request.Length > 1 ? request[1] : "";
                    bool loggedIn = login == null;
                    string header;
                    // A header line must match this text exactly to log in, so an Authorization
                    // header in other letter case or spacing is refused here, while HTTP treats
                    // header names without regard to case.
                    while (!string.IsNullOrEmpty(header = await reader.ReadLineAsync()))
                        loggedIn |= header == "Authorization: Basic " + login;

                    if (!loggedIn)
                        await Write(stream, "HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"camera\"\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");
                    else if (path == "/?action=snapshot")
                    {
                        byte[] file = files[(Interlocked.Increment(ref nextSnapshot) - 1) % files.Length];
                        await Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: image/jpeg\r\nConnection: close\r\nContent-Length: " + file.Length + "\r\n\r\n", file);
                    }
                    else if (path == "/?action=stream" || path == "/")
                    {
                        string type = path == "/" ? "multipart/mixed" : "multipart/x-mixed-replace";
                        await Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: " + type + "; boundary=" + Boundary + "\r\nConnection: close\r\n\r\n");
                        for (int i = 0; ; i++)
                        {
                            byte[] file = files[i % files.Length];
                            await Write(stream, "--" + Boundary + "\r\nContent-Type: image/jpeg\r\nContent-Length: " + file.Length + "\r\n\r\n", file, "\r\n");
                            await Task.Delay(100);
                        }
                    }
                    else
                        await Write(stream, "HTTP/1.1 404 Not Found\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        static async Task Write(Stream stream, string head, byte[] body = null, string tail = "")
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
            if (body != null)
                await stream.WriteAsync(body);
            await stream.WriteAsync(Encoding.ASCII.GetBytes(tail));
        }
    }
}
