/*
 * Runs work on the thread pool inside a scope from IBackgroundContextFactory and logs failures
 * instead of passing them on. Both methods return the logging continuation, so the returned task
 * completes normally even when the action threw, and callers cannot observe the error.
 */
using System;
using System.Threading.Tasks;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Logging;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    internal class DefaultTaskRunner : ITaskRunner
    {
        private readonly IBackgroundContextFactory _backgroundContextFactory;
        private readonly ILogger<ITaskRunner> _logger;

        public DefaultTaskRunner(IBackgroundContextFactory backgroundContextFactory, ILogger<ITaskRunner> logger)
        {
            _backgroundContextFactory = backgroundContextFactory;
            _logger = logger;
        }

        public Task Run(Action action)
        {
            return Task.Run(() =>
                {
                    // The scope is disposed when the action returns or throws.
                    using (_backgroundContextFactory.Create())
                    {
                        action();
                    }
                }).ContinueWith(t =>
                {
                    // Only faulted tasks are logged; a cancelled task passes through without a log
                    // entry.
                    if (t.IsFaulted)
                    {
                        _logger.LogError(t.Exception, "Background job failed");
                    }
                }
            );
        }

        public Task RunAsync(Func<Task> action)
        {
            // Task.Run unwraps the async lambda, so the scope stays open until the awaited task
            // finishes and the continuation sees the real outcome.
            return Task.Run(async () =>
                {
                    using (_backgroundContextFactory.Create())
                    {
                        await action();
                    }
                }).ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        _logger.LogError(t.Exception, "Background job failed");
                    }
                }
            );
        }
    }
}
