/*
 * Reads one image per call from a multipart HTTP stream. Lines are scanned until a Content-Length
 * header appears, then that many bytes are requested and returned. Unlike the boundary reader,
 * boundary lines are not treated specially. The wrapper persists between calls and is rebuilt from
 * the connection properties whenever it is null or reports no content.
 */
using System;

namespace NativeVideoProxy
{
    class GlobalMJpegStream
    {
        String myIP;
        public string IP { get => myIP; set => myIP = value; }        
        
        int myPort;
        public int port { get => myPort; set => myPort = value; }

        String myUserName;
        public string username { get => myUserName; set => myUserName = value; }

        String myPassword;
        public string password { get => myPassword; set => myPassword = value; }

        String myAuth_type;
        public string auth_type { get => myAuth_type; set => myAuth_type = value; }

        String requestPath;
        public string path { get => requestPath; set => requestPath = value; }

        HttpStreamWrapper streamWrapper = null;

        public byte[] ImageForMJPEGStream()
        {
            while (true)
            {
                // Reached again when ReadLine returns null, so an exhausted response leads to a
                // new request.
                while (streamWrapper == null || !(streamWrapper.HasContent()))
                {
                    streamWrapper = new HttpStreamWrapper(IP, port, path, username, password, auth_type);                    
                    streamWrapper.SendRequest();
                }
                String line;

                while ((line = streamWrapper.ReadLine()) != null)
                {
                    if (line.Equals(""))
                    {
                        continue;
                    }

                    if (line.StartsWith("Content-Length:"))
                    {
                        string[] cL = line.Split(":");
                        // For example, "Content-Length: 2048" splits at the colon into " 2048",
                        // which gives 2048.
                        int content_length = Convert.ToInt32(cL[1].Trim());
                        if (content_length < 0)
                        {
                            continue;
                        }

                        streamWrapper.ReadLine(); // e.g. Content-Type: image/jpeg

                        byte[] imageData;
                        // The byte read starts right after the single line consumed above.
                        streamWrapper.ReadExactlyNBytes(content_length, out imageData);

                        // Returning here leaves the wrapper positioned after this image for the
                        // next call.
                        return imageData;
                    }
                }
            }
        }
    }
}
