/*
 * Runs background jobs on the thread pool, each inside a context from the background context
 * factory, and lets the host wait for them at shutdown. Run and RunAsync follow one pattern: start
 * the job, record its task in a concurrent map keyed by task id, await it, log any exception
 * instead of rethrowing it, then drop the entry. As a hosted service, StopAsync awaits the tasks
 * still in that map, and StartAsync does nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using EPiServer.ServiceLocation;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    internal class DefaultTaskRunner : ITaskRunner, IHostedService
    {
        private readonly IBackgroundContextFactory _backgroundContextFactory;
        private readonly ILogger<ITaskRunner> _logger;
        /// <summary>
        /// Holds jobs still in flight. An entry leaves once its job has ended, whether the job
        /// succeeded or failed.
        /// </summary>
        private readonly ConcurrentDictionary<int, Task> _runningTasks = new();

        public DefaultTaskRunner(IBackgroundContextFactory backgroundContextFactory,
            ILogger<ITaskRunner> logger)
        {
            _backgroundContextFactory = backgroundContextFactory;
            _logger = logger;
        }

        public IEnumerable<Task> RunningTasks => _runningTasks.Values;

        public async Task Run(Action action)
        {
            var task = Task.Run(() =>
            {
                using (_backgroundContextFactory.Create())
                {
                    action.Invoke();
                }
            });

            // If the id were already present, the update delegate returns the stored task, so the
            // first entry stays.
            _runningTasks.AddOrUpdate(task.Id, task, (t, o) => o);

            try
            {
                await task;
            }
            catch (Exception ex)
            {
                // The job's exception is logged and not rethrown, so the task returned to the
                // caller completes normally even when the job fails.
                _logger.LogError(ex, "Background job failed");
            }

            _runningTasks.TryRemove(task.Id, out _);
        }

        public async Task RunAsync(Func<Task> action)
        {
            var task = Task.Run(async () =>
            {
                // The using var sits inside the async lambda, so the context stays open until the
                // awaited action has finished.
                using var context = _backgroundContextFactory.Create();
                await action.Invoke();
            });


            _runningTasks.AddOrUpdate(task.Id, task, (t, o) => o);

            try
            {
                await task;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Background job failed");
            }

            _runningTasks.TryRemove(task.Id, out _);
        }

        /// <summary>
        /// Awaits a snapshot of the map's values, so jobs added after the snapshot are not awaited.
        /// The token is not used, so shutdown waits as long as the listed jobs take.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // This will wait for all running tasks to finish.
            await Task.WhenAll(RunningTasks);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
