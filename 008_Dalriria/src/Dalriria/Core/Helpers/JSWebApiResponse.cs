using System.Net;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// A web service answer: its HTTP status and body. A call that never reached the server
    /// answers 417 (ExpectationFailed).
    /// </summary>
    public class JSWebApiResponse
    {
        public JSWebApiResponse()
        {
            HttpStatusCode = HttpStatusCode.ExpectationFailed;
            Json = "";
        }

        public JSWebApiResponse(HttpStatusCode httpStatusCode, string json)
        {
            HttpStatusCode = httpStatusCode;
            Json = json;
        }

        public HttpStatusCode HttpStatusCode { get; set; }

        public string Json { get; set; }
    }
}
