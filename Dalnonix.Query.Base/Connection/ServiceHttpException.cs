/*
 * Raised when the service answers a call with a failure; it carries the HTTP status to report.
 */
using System.Net;

namespace Dalnonix.Query.Base.Connection
{
    public class ServiceHttpException : ServiceException
    {
        public ServiceHttpException(HttpStatusCode statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }
}
