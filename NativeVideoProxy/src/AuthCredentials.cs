/*
 * The login for a camera: when a user is given, asks the camera once for "/" and takes the scheme
 * named in its WWW-Authenticate answer as AuthType; "" when no user is given or no login is asked.
 */
using System.Linq;
using System.Net.Http;

namespace NativeVideoProxy
{
    class AuthCredentials
    {
        public string Username { get; private set; }
        public string Password { get; private set; }
        public string AuthType { get; private set; } = "";

        public static AuthCredentials GetCredentials(string ip, int port, string user, string pwd)
        {
            var creds = new AuthCredentials { Username = user, Password = pwd };
            if (string.IsNullOrEmpty(user))
                return creds;

            using (var client = new HttpClient())
            using (var response = client.GetAsync("http://" + ip + ":" + port + "/", HttpCompletionOption.ResponseHeadersRead).Result)
            {
                creds.AuthType = response.Headers.WwwAuthenticate.FirstOrDefault()?.Scheme ?? "";
            }
            return creds;
        }
    }
}
