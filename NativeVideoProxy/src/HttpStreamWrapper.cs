/*
 * One HTTP GET over a plain TCP connection, read line by line and then as exact byte counts, for
 * the stream readers that parse the camera's answer themselves.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace NativeVideoProxy
{
    class HttpStreamWrapper
    {
        readonly string ip, path, username, password, auth_type;
        readonly int port;
        TcpClient client;
        Stream stream;
        bool atEnd = false;

        public HttpStreamWrapper(string ip, int port, string path, string username, string password, string auth_type)
        {
            this.ip = ip;
            this.port = port;
            this.path = path;
            this.username = username;
            this.password = password;
            this.auth_type = auth_type;
        }

        public void SendRequest()
        {
            client = new TcpClient(ip, port);
            stream = new BufferedStream(client.GetStream());

            string request = "GET " + (string.IsNullOrEmpty(path) ? "/" : path) + " HTTP/1.1\r\n"
                + "Host: " + ip + ":" + port + "\r\n";
            if (auth_type == "Basic")
                request += "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)) + "\r\n";

            stream.Write(Encoding.ASCII.GetBytes(request + "\r\n"));
            stream.Flush();
        }

        // True while the connection is open and its end has not been read.
        public bool HasContent()
        {
            return client.Connected && !atEnd;
        }

        // The next line without its CR LF, or null at the end of the answer.
        public string ReadLine()
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b == -1)
                {
                    atEnd = true;
                    return line.Length > 0 ? line.ToString() : null;
                }
                line.Append((char)b);
            }
            return line.ToString().TrimEnd('\r');
        }

        public void ReadExactlyNBytes(int n, out byte[] bytes)
        {
            bytes = new byte[n];
            stream.ReadExactly(bytes);
        }
    }
}
