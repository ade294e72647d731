/*
 * Wraps a failed HTTP response as an exception by copying its status code and reason phrase; the
 * base exception message stays at its default.
 */
using System.Net;
using System.Net.Http;

namespace EvreTix.Core.Common.Exceptions
{
    public class HttpResponseException : Exception
    {
        public string ReasonPhrase { get; set; }
        public HttpStatusCode Status { get; set; } = HttpStatusCode.InternalServerError;

        public HttpResponseException(HttpResponseMessage msg)
        {
            this.Status = msg.StatusCode;
            this.ReasonPhrase = msg.ReasonPhrase;
        }
    }
}
