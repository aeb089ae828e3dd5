/*
 * Retries a request that failed with a server error (5xx) or 429 up to three times, with a
 * short growing delay, through a Polly retry policy.
 */
using Polly;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Query.Base.Connection
{
    public class PolicyHandler : DelegatingHandler
    {
        private static readonly ResiliencePipeline<HttpResponseMessage> RetryPipeline =
            new ResiliencePipelineBuilder<HttpResponseMessage>()
                .AddRetry(new Polly.Retry.RetryStrategyOptions<HttpResponseMessage>
                {
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromMilliseconds(200),
                    BackoffType = DelayBackoffType.Linear,
                    ShouldHandle = new PredicateBuilder<HttpResponseMessage>()
                        .HandleResult(r => (int)r.StatusCode >= 500 || r.StatusCode == HttpStatusCode.TooManyRequests)
                })
                .Build();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return await RetryPipeline.ExecuteAsync(
                async token => await base.SendAsync(request, token), cancellationToken);
        }
    }
}
