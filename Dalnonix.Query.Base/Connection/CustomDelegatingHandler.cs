/*
 * Sends every request as HTTP/2 when forced, with no fallback to a lower version; otherwise the
 * request keeps the version it was built with.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Query.Base.Connection
{
    public class CustomDelegatingHandler : DelegatingHandler
    {
        private readonly bool _forceHttp2;

        public CustomDelegatingHandler(bool forceHttp2)
        {
            _forceHttp2 = forceHttp2;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (_forceHttp2)
            {
                request.Version = HttpVersion.Version20;
                request.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
