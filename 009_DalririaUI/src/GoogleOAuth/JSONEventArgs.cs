using System;
using Newtonsoft.Json.Linq;

namespace Dalriria.GoogleOAuth
{
    /// <summary>
    /// The answer of a completed sign-in: its id_token.
    /// </summary>
    public class JSONEventArgs : EventArgs
    {
        public JObject JSON { get; }

        public JSONEventArgs(JObject json)
        {
            JSON = json;
        }
    }
}
