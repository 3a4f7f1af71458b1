/*
 * Reads an MJPEG stream over one HTTP GET and hands each JPEG in it to a frame callback as base64.
 * A frame runs from its FF D8 start marker to its FF D9 end marker, however the reads split it.
 * Errors go to LogToJSCallback; the read ends when the token is cancelled or the body ends.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NativeVideoProxy
{
    static class MJPEGDecoder
    {
        public static JSLogCallback LogToJSCallback;

        public static async Task StartAsync(ImageCallback frameCallback, string url, string user = null, string pass = null, CancellationToken cancel = default)
        {
            var hndlr = new HttpClientHandler();
            if (user != null && pass != null)
                hndlr.Credentials = new NetworkCredential(user, pass);

            try
            {
                using (var client = new HttpClient(hndlr))
                using (var stream = await client.GetStreamAsync(url, cancel))
                {
                    var frame = new MemoryStream();
                    var buffer = new byte[8192];
                    bool inFrame = false;
                    int previous = -1;
                    int read;
                    while ((read = await stream.ReadAsync(buffer, cancel)) > 0)
                    {
                        for (int i = 0; i < read; i++)
                        {
                            int current = buffer[i];
                            if (inFrame)
                            {
                                frame.WriteByte((byte)current);
                                if (previous == 0xFF && current == 0xD9)
                                {
                                    frameCallback(Convert.ToBase64String(frame.ToArray()));
                                    inFrame = false;
                                    current = -1;
                                }
                            }
                            else if (previous == 0xFF && current == 0xD8)
                            {
                                frame.SetLength(0);
                                frame.WriteByte(0xFF);
                                frame.WriteByte(0xD8);
                                inFrame = true;
                                current = -1;
                            }
                            previous = current;
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                LogToJSCallback?.Invoke("MJPEGDecoder: " + ex.Message);
            }
        }
    }
}
