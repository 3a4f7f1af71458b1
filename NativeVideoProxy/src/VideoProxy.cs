using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace NativeVideoProxy
{
    /// <summary>
    /// MJPEGDecoder and VideoProxy2 also take this handler type for their log messages.
    /// </summary>
    public delegate void JSLogCallback([In] String msg);

    public sealed class VideoProxy
    {
        static List<byte[]> JPEG_pictures = new List<byte[]>();
        private VideoProxy theProxy;

        public VideoProxy()
        {
            if (theProxy == null)
            {
                theProxy = this;
            }
        }

        // stop continuous stream playing
        public void stopStream()
        {
            // The loops check this flag only at the top of each pass, so stopping waits until the
            // current picture call returns.
            abortLoad = true;
        }

        bool abortLoad = false;
        bool isMJPEG = false;
        ImageCallback imageCallback; 

        // method is called from JavaScript end
        //
        // supported formats:
        // "http://[ip Addr]/?action=snapshot" provides snapshot, URL changes behind scenes
        // "http://[ip Addr]/?action=stream" provides jpeg picture stream
        // "http://[ip Addr]" provides mutlipart/mixed, but can not be retrieved in single call
        //
        public async void startStream(String url, String user, String pwd, bool isMJPEG, ImageCallback imgCallback)
        {
            System.Diagnostics.Debug.WriteLine("startStream: " + url + "; MJPEG: " + isMJPEG);
            // Cleared so that the loop started below runs until the next stopStream.
            abortLoad = false;
            this.isMJPEG = isMJPEG;
            imageCallback = imgCallback;

            url = url.Replace("http://", "");
            String ip = getIpFromURL(url);

            int port;
            if (url.Contains(":"))
            {
                String uport = getPortFromURL(url);
                port = Convert.ToInt32(uport);
            }
            else
            {
                // Without a colon, the HTTP default port is used.
                port = 80;
            }

            String path = getPathFromURL(url);

            // When a user is given, this blocks the calling thread on one request to "/" before
            // any picture is loaded.
            AuthCredentials creds = AuthCredentials.GetCredentials(ip, port, user, pwd);

            if (isMJPEG)
            {
                // The task is discarded, so startStream returns at once and any exception stays
                // inside the task.
                _ = Task.Run(() => processMJPEG(ip, path, port, creds.Username, creds.Password, creds.AuthType));
            } else
            {
                _ = Task.Run(() => processBoundary(ip, path, port, creds.Username, creds.Password, creds.AuthType));
            }
            return;
        }
        
        private async Task processBoundary(string ip, string path, int port, string username, string password, string auth_type)
        {
            JPEG_pictures.Clear();
            GlobalBoundary gBoundary = new GlobalBoundary();
            gBoundary.IP = ip;
            gBoundary.path = path;
            gBoundary.port = port;
            gBoundary.auth_type = auth_type;
            gBoundary.username = username;
            gBoundary.password = password;

            // Each pass calls imageCallback on this pool thread, not through the UI dispatcher.
            while (!abortLoad)
            {
                byte[] imageData = gBoundary.ImageForBoundary();

                LogToJS("Loaded image from stream: " + JPEG_pictures.Count);
                imageCallback(Windows.Security.Cryptography.CryptographicBuffer.EncodeToBase64String(imageData.AsBuffer()));
            }
            return;
        }

        private async Task processMJPEG(string ip, string path, int port, string username, string password, String auth_type)
        {
            JPEG_pictures.Clear();
            GlobalMJpegStream gStream = new GlobalMJpegStream();
            gStream.IP = ip;
            gStream.path = path;
            gStream.auth_type = auth_type;
            gStream.port = port;
            gStream.username = username;
            gStream.password = password;

            while (!abortLoad)
            {
                byte[] imageData = gStream.ImageForMJPEGStream();

                LogToJS("Loaded image from stream: " + JPEG_pictures.Count);
                imageCallback(Windows.Security.Cryptography.CryptographicBuffer.EncodeToBase64String(imageData.AsBuffer()));
            }
            return;
        }

        // helper functions for url parsing
        private String getIpFromURL(String url)
        {
            return (url.Split("/", 2)[0]).Split(":")[0];
        }

        private String getPortFromURL(String url)
        {
            var url_split = (url.Split("/", 2)[0]).Split(":");
            // The same example gives "8080", which startStream converts to a number.
            return url_split[1];
        }

        private String getPathFromURL(String url)
        {            
            if (url.Split("/").Length == 1)
            {
                return "";
            } else
            {
                return "/" + url.Split("/", 2)[1];
            }
        }

        ////////// for JavaScript Logging ////////////
        JSLogCallback globalCallback;
        public void setLogCallback(JSLogCallback lcallback)
        {
            globalCallback = lcallback;
        }

        public void LogToJS(String msg)
        {
            // Runs the handler synchronously on the caller's thread, with no prefix and nothing
            // queued to the UI.
            if (globalCallback != null)
            {
                globalCallback.Invoke(msg);
            }
        }
    }
}
