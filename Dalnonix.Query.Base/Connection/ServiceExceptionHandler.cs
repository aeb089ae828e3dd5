/*
 * Turns a transport failure or a timeout of a request into a ServiceException; statuses pass
 * through unchanged, so the client maps them to a Result.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Query.Base.Connection
{
    public class ServiceExceptionHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                return await base.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException ex)
            {
                throw new ServiceException($"The service could not be reached: {ex.Message}", ex);
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                throw new ServiceException("The service did not answer in time.", ex);
            }
        }
    }
}
