using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dalriria.Core.Helpers;
using Newtonsoft.Json.Linq;

namespace Dalriria.GoogleOAuth
{
    /// <summary>
    /// Google sign-in through the browser with a loopback listener: the site's Google page
    /// (WebUrls.URL_BASE_REQUEST + "/auth/google") is opened with a redirect_uri on this machine, and
    /// the listener takes the answer (id_token, or error=access_denied when the user cancels).
    /// One instance serves one sign-in.
    /// </summary>
    public class GoogleOAuth
    {
        private const int ERROR_ACCESS_DENIED = 5;

        private readonly string _clientId;
        private HttpListener _listener;
        private string _state;

        /// <summary>
        /// Raised with JSONEventArgs holding the answer's id_token.
        /// </summary>
        public event EventHandler SuccessResponse;

        public event EventHandler UserDenied;

        public event EventHandler BadResponse;

        /// <summary>
        /// Windows refused the loopback listener (no right to listen on the address).
        /// </summary>
        public event EventHandler PermissionDenied;

        public GoogleOAuth(string clientId, string clientSecret)
        {
            _clientId = clientId;
        }

        /// <summary>
        /// Starts listening on a free loopback port and opens the sign-in page in the browser.
        /// </summary>
        public void GoogleSignin()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string redirectUri = "http://127.0.0.1:" + port + "/";

            _listener = new HttpListener();
            _listener.Prefixes.Add(redirectUri);
            try
            {
                _listener.Start();
            }
            catch (HttpListenerException e)
            {
                JSLog.Log("GoogleOAuth > cannot listen on " + redirectUri + ": " + e.Message, JSLog.LogType.Exception);
                (e.ErrorCode == ERROR_ACCESS_DENIED ? PermissionDenied : BadResponse)?.Invoke(this, EventArgs.Empty);
                return;
            }
            _state = Guid.NewGuid().ToString("N");
            _listener.BeginGetContext(OnAnswer, _listener);

            WebAPI.OpenUrlInBrowser(WebUrls.URL_BASE_REQUEST + "/auth/google?response_type=id_token&client_id=" + Uri.EscapeDataString(_clientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri) + "&state=" + _state);
        }

        private void OnAnswer(IAsyncResult result)
        {
            var listener = (HttpListener)result.AsyncState;
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
            }
            catch (Exception e)
            {
                JSLog.Log("GoogleOAuth > listener closed: " + e.Message, JSLog.LogType.Exception);
                return;
            }

            var query = context.Request.QueryString;
            byte[] page = Encoding.UTF8.GetBytes("<!doctype html><title>Dalriria</title><p>You can close this window and return to Dalriria.</p>");
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.OutputStream.Write(page, 0, page.Length);
            context.Response.Close();
            listener.Close();

            if (query["state"] != _state || (query["error"] == null && string.IsNullOrEmpty(query["id_token"])))
            {
                JSLog.Log("GoogleOAuth > unexpected answer: " + context.Request.Url.Query, JSLog.LogType.Exception);
                BadResponse?.Invoke(this, EventArgs.Empty);
            }
            else if (query["error"] != null)
            {
                JSLog.Log("GoogleOAuth > sign-in ended: " + query["error"], JSLog.LogType.User);
                (query["error"] == "access_denied" ? UserDenied : BadResponse)?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                SuccessResponse?.Invoke(this, new JSONEventArgs(new JObject { ["id_token"] = query["id_token"] }));
            }
        }
    }
}
