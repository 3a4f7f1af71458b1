/*
 * Shows a network camera's video through a UI callback. startStream reads only the response
 * headers once; if the content type contains multipart/x-mixed-replace, it hands the URL to
 * MJPEGDecoder, and otherwise it repeatedly downloads single pictures. Each frame reaches the
 * interface as base64 text through the main view's dispatcher, and log messages take the same
 * route. The URL, credentials and callback set by startStream are shared with the background
 * tasks, which keep the token of their own start; stopStream cancels the latest source.
 */
using Windows.UI.Core;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace NativeVideoProxy
{
    public delegate void ImageCallback(string b64String);

    public sealed class VideoProxy2
    {
        private ImageCallback _imgCallback = null;
        private JSLogCallback _logToJSCallback = null;
        CancellationTokenSource videoCancellation = null;
        private string _url;
        private string _user;
        private string _pwd;
        private bool _isMJPEG;

        private const string mjpegMimeType = "multipart/x-mixed-replace";

        /// <summary>
        /// Sets the callback both here and as MJPEGDecoder's log callback, replacing an earlier one.
        /// </summary>
        public void setLogCallback(JSLogCallback lcallback)
        {
            _logToJSCallback = lcallback;
            MJPEGDecoder.LogToJSCallback = lcallback;
        }

        public void LogToJS(string msg)
        {
            // Queues the message to the UI thread without waiting for it to run.
            Task.Run(async () =>
            {
                await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    _logToJSCallback?.Invoke("VideoProxy: " + msg);
                });
            });
        }


        public void startStream(string url, string user, string pwd, bool isMJPEG, ImageCallback imgCallback )
        {
            _url = url;
            _user = user;
            _pwd = pwd;
            _isMJPEG = isMJPEG;
            _imgCallback = imgCallback;

            // A new source replaces the old one without cancelling it, so call stopStream before
            // starting again; the tasks below keep this start's token.
            videoCancellation = new CancellationTokenSource();
            var token = videoCancellation.Token;
            Task.Run(() =>
            {
                // Reading only the headers keeps an endless MJPEG body from blocking this probe,
                // and the detected type overrides the isMJPEG argument.
                var result = downloadRemoteFile(HttpCompletionOption.ResponseHeadersRead).Result;
                string contType = result.Content.Headers.ContentType.ToString();
                _isMJPEG = contType.Contains(mjpegMimeType);
                result.Dispose();

                if (_isMJPEG)
                {
                    // Empty credentials are passed to the decoder as null.
                    if (string.IsNullOrEmpty(_user))
                        _user = null;
                    if (string.IsNullOrEmpty(_pwd))
                        _pwd = null;

                    Task.Run(async () =>
                    {     
                        await MJPEGDecoder.StartAsync(MjpegframeReceived, _url, user: _user, pass: _pwd, cancel: token);
                    }, token);
                }
                else
                {
                    Task.Run(() =>
                    {
                        // Cancellation is checked only between frames, so a download already under
                        // way finishes first.
                        while (!token.IsCancellationRequested)
                        {

                            using var result = downloadRemoteFile().Result; // IT WAIT FOR THE RESULT!
                            using Stream stream = result.Content.ReadAsStreamAsync().Result;

                            string b64Img = streamToBase64String(stream);

                            Task.Run(async () =>
                            {
                                await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                                {
                                    _imgCallback?.Invoke(b64Img);
                                });
                            }).Wait();   // IT WAIT FOR THE END OF DELEGATES!
                        }
                    }, token);
                }
            });
        }

        private async Task<HttpResponseMessage> downloadRemoteFile(HttpCompletionOption compOption = HttpCompletionOption.ResponseContentRead)
        {
            var hndlr = new HttpClientHandler();
            // Login is used only when both user and password are non-empty.
            if (string.IsNullOrEmpty(_user) == false && string.IsNullOrEmpty(_pwd) == false)
            {
                hndlr.Credentials = new NetworkCredential(_user, _pwd);
            }
            using HttpClient client = new HttpClient(hndlr);

            try
            {
                var response = await client.GetAsync(_url, compOption);
                return response;
            }
            catch (Exception ex)
            {
                // Logs the error, then rethrows it, so the waiting caller still fails.
                LogToJS("Exception: " + ex.Message);
                throw ex;
            }
        }

        private string streamToBase64String (Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                // The whole picture is buffered in memory; base64 turns, for example, 30,000 bytes
                // into 40,000 characters.
                stream.CopyTo(ms);
                return Convert.ToBase64String(ms.ToArray());
            }

        }

        public void stopStream()
        {
            if (videoCancellation != null)
            {
                // This only signals the token that the polling loop and MJPEGDecoder watch, and
                // stopping happens when they next check it.
                videoCancellation.Cancel();
            }
        }

        private void MjpegframeReceived(string b64Img)
        {
            Task.Run(async () =>
            {
                await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    _imgCallback?.Invoke(b64Img);
                });
            }).Wait();   // IT WAIT FOR THE END OF DELEGATES!
        }
    }
}
