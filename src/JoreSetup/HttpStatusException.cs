using System.Net;
using System.Net.Http;

namespace JoreSetup
{
    /// <summary>An HTTP request that failed with the given status code.</summary>
    public sealed class HttpStatusException : HttpRequestException
    {
        /// <summary>
        /// The status code the server answered with. The message text alone does not carry it.
        /// </summary>
        public HttpStatusCode StatusCode { get; }

        public HttpStatusException(HttpStatusCode code, string message) : base(message)
        {
            StatusCode = code;
        }
    }
}
