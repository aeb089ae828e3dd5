/*
 * Runs a pool of background consumers over an indexing channel and passes each dequeued operation
 * to a subclass, either alone or in a batch of compatible queued operations. StartAsync creates a
 * linked cancellation source and starts the minimum number of workers. Each worker reads one item
 * under the channel's sync object and may start more workers if the queue has grown. After
 * processing, a worker whose slot index is above what the queue length needs leaves and frees its
 * slot in the shared Workers array. StopAsync cancels the workers and waits for those still
 * running.
 */
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.EventIndexing.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.EventIndexing.Channel;

namespace Dalnonix.ContentGraph.Cms.NetCore.EventIndexing.Worker;

internal abstract class BaseIndexerHostedService<T> : IHostedService
    where T : EventIndexingOperation
{
    private readonly EventIndexingChannel<T> _channel;
    private readonly IBackgroundContextFactory _backgroundContextFactory;
    private readonly IOptions<EventIndexingOptions> _eventIndexingOptions;
    private readonly ILogger<IHostedService> _logger;
    private readonly int _maxWorkers;
    private readonly int _minWorkers;
    private readonly int _workerUpscaleThreshold;
    private readonly int _workerDownScaleThreshold;
    private CancellationTokenSource? _cts;

    protected BaseIndexerHostedService(
        EventIndexingChannel<T> channel,
        IBackgroundContextFactory backgroundContextFactory,
        IOptions<EventIndexingOptions> eventIndexingOptions,
        ILogger<IHostedService> logger)
    {
        _channel = channel;
        _backgroundContextFactory = backgroundContextFactory;
        _eventIndexingOptions = eventIndexingOptions;
        _logger = logger;
        // Without parallel syncing one worker serves the channel. With it, MaxWorkers 4 gives a
        // pool of 4 with a floor of 2, and MaxWorkers 0 or 1 gives 1 and 1.
        _maxWorkers = eventIndexingOptions.Value.SyncContentsInParallelTaskAndForget
            ? Math.Max(1, eventIndexingOptions.Value.MaxWorkers)
            : 1;
        _minWorkers = eventIndexingOptions.Value.SyncContentsInParallelTaskAndForget
            ? _maxWorkers == 1
                ? 1
                : 2
            : 1;
        // With MaxBatchSize 100 the thresholds are 50 up and 25 down. With MaxBatchSize 1 both
        // clamp to 1, which keeps the later divisions off zero.
        _workerUpscaleThreshold = Math.Max(1, eventIndexingOptions.Value.MaxBatchSize / 2);
        _workerDownScaleThreshold = Math.Max(1, _workerUpscaleThreshold / 2);

        // There is one slot per possible worker: a null slot is free, and a worker's index is its
        // slot.
        Workers = new Task[_maxWorkers];
    }

    internal Task?[] Workers { get; }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.HostedServiceStarting(_maxWorkers);
        // The linked source lets either the host token or StopAsync stop the workers, and it must
        // exist before any worker starts.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        TryCreateWorkers();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.HostedServiceStopping();

        try
        {
            _cts?.Cancel();
        }
        finally
        {
            Task[] workers;

            lock (Workers)
            {
                // The snapshot is taken under the lock because finishing workers clear their own
                // slots at the same time.
                workers = Workers.Where(w => w != null).ToArray()!;
            }

            if (workers.Length > 0)
            {
                // Waits for the running workers to exit, or returns early once the stop token is
                // cancelled; WhenAny does not rethrow that cancellation.
                await Task.WhenAny(
                    Task.WhenAll(workers),
                    Task.Delay(Timeout.Infinite, cancellationToken));
            }
        }

        _logger.HostedServiceStopped();
    }

    private async Task ConsumeChannelAsync(int workerIndex, CancellationToken cancellationToken)
    {
        _logger.ChannelConsumerStarted();

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (!await _channel.Reader.WaitToReadAsync(cancellationToken))
                    {
                        break;
                    }

                    List<T>? batch = null;
                    T operation;
                    // Read, scale check and batch selection all hold the channel's sync object, so
                    // another worker cannot take a peeked item between peek and read.
                    lock (_channel.SyncObj)
                    {
                        if (!_channel.Reader.TryRead(out operation!))
                        {
                            // Another worker took the item after the wait, so this worker waits
                            // again.
                            continue;
                        }

                        if (IsNeededToUpscaleWorkers())
                        {
                            TryCreateWorkers();
                        }

                        if (operation is IEventBatchableOperation && _channel.Reader.Count > 0)
                        {
                            // Batching is tried only when more items are queued, and a batch of
                            // one still takes the single path.
                            batch = BatchOperations(operation);
                        }
                    }

                    // Processing runs outside the lock so other workers can keep reading. Errors
                    // are logged and the worker keeps consuming.
                    using (_backgroundContextFactory.Create())
                    {
                        if (batch == null || batch.Count <= 1)
                        {
                            try
                            {
                                await ProcessOperationAsync(operation, cancellationToken);
                            }
                            catch (Exception ex)
                            {
                                _logger.ErrorProcessingOperation(operation.GetType().Name, ex);
                            }
                        }
                        else
                        {
                            try
                            {
                                await ProcessBatchOperationsAsync(operation, batch, cancellationToken);
                            }
                            catch (Exception ex)
                            {
                                _logger.ErrorProcessingOperation(operation.GetType().Name, ex);
                            }
                        }
                    }

                    bool isNeedToDownscale;
                    lock (Workers)
                    {
                        // The check runs after each processed item, so a surplus worker finishes
                        // its current work before leaving.
                        isNeedToDownscale = IsNeedToDownscaleWorker(workerIndex);
                        if (isNeedToDownscale)
                        {
                            if (_logger.IsEnabled(LogLevel.Debug))
                            {
                                int createdWorkers = Workers.Count(w => w != null);
                                _logger.WorkerScalingDown(
                                    workerIndex,
                                    createdWorkers,
                                    _minWorkers,
                                    _channel.Reader.Count,
                                    _workerDownScaleThreshold);
                            }
                            _channel.TrimExcess();
                        }
                    }

                    if (isNeedToDownscale)
                    {
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    // After cancellation the loop condition becomes false and the worker exits.
                    // Other errors are logged and the loop tries again.
                    _logger.ChannelConsumerCancelled();
                }
                catch (Exception ex)
                {
                    _logger.ChannelConsumerError(ex);
                }
            }
        }
        finally
        {
            lock (Workers)
            {
                // The finally clears the slot on every exit path, so TryCreateWorkers can reuse
                // it.
                Workers[workerIndex] = null!;
            }

            _logger.ChannelConsumerCompleted();
        }
    }

    /// <summary>
    /// Takes the queued operations that follow the initial one while each is a TOperation with the
    /// same SkipHashCheck and the same Principal instance, stopping at the first mismatch or at
    /// maxBatchSize. For example, initial A with queue A, A, B gives A, A, A and leaves B queued.
    /// Callers hold the channel's sync object.
    /// </summary>
    protected List<T> BatchOperations<TOperation>(T initialOperation, int maxBatchSize)
        where TOperation : EventIndexingOperation, IEventBatchableOperation
    {
        var operations = new List<T>(1) { initialOperation };
        while (_channel.Reader.TryPeek(out var nextOp)
               && nextOp is TOperation
               && nextOp.SkipHashCheck == initialOperation.SkipHashCheck
               && ReferenceEquals(nextOp.Principal, initialOperation.Principal)
               && operations.Count < maxBatchSize)
        {
            if (_channel.Reader.TryRead(out var op))
            {
                operations.Add(op);
            }
        }

        return operations;
    }

    protected abstract List<T> BatchOperations(T initialOperation);

    protected abstract Task ProcessOperationAsync(T operation, CancellationToken cancellationToken);

    protected abstract Task ProcessBatchOperationsAsync(T operation, List<T> batch, CancellationToken cancellationToken);

    private void TryCreateWorkers()
    {
        void CreateWorker()
        {
            for (int workerIndex = 0; workerIndex < Workers.Length; workerIndex++)
            {
                if (Workers[workerIndex] == null)
                {
                    // CancellationToken.None lets the task always start; shutdown comes through
                    // the _cts token instead, so StartAsync must run first.
                    Task worker = Task.Run(() => ConsumeChannelAsync(workerIndex, _cts!.Token), CancellationToken.None);
                    Workers[workerIndex] = worker;

                    int createdWorkers = Workers.Count(w => w != null);
                    _logger.WorkerCreated(workerIndex, createdWorkers, _maxWorkers);
                    // The lambda captures the loop variable, and breaking here keeps it at this
                    // slot's index.
                    break;
                }
            }
        }

        lock (Workers)
        {
            int createdWorkers = Workers.Count(w => w != null);
            if (createdWorkers >= _maxWorkers)
            {
                return;
            }

            // With no workers running, the pool restarts at the minimum whatever the queue length.
            if (createdWorkers == 0)
            {
                for (int i = 0; i < _minWorkers; i++)
                {
                    CreateWorker();
                }

                return;
            }

            int neededWorkers = GetNeededNumberOfWorkers();
            if (neededWorkers - createdWorkers <= 0)
            {
                return;
            }

            // Each call fills one free slot, so this adds the missing workers as far as free slots
            // allow.
            for (int i = createdWorkers; i < neededWorkers; i++)
            {
                CreateWorker();
            }
        }
    }

    private bool IsNeededToUpscaleWorkers()
    {
        // This count is taken under the channel lock only; TryCreateWorkers counts again under its
        // own lock before acting.
        int createdWorkers = Workers.Count(w => w != null);
        if (createdWorkers >= _maxWorkers)
        {
            return false;
        }

        int neededWorkers = GetNeededNumberOfWorkers();

        return createdWorkers < neededWorkers;
    }

    private bool IsNeedToDownscaleWorker(int workerIndex)
    {
        // Workers in the first _minWorkers slots never retire, which keeps the floor running.
        if (workerIndex < _minWorkers)
        {
            return false;
        }

        if (Workers.Count(w => w != null) <= _minWorkers)
        {
            return false;
        }

        // With threshold 25 and a minimum of 2, 40 queued gives 40 / 25 = 1, which is raised to 2,
        // so workers in slot 2 and above exit.
        int neededWorkers = Math.Max(
            _minWorkers,
            Math.Min(_eventIndexingOptions.Value.MaxWorkers, _channel.Reader.Count / _workerDownScaleThreshold));

        return workerIndex >= neededWorkers;
    }

    private int GetNeededNumberOfWorkers()
    {
        // With threshold 50, a minimum of 2 and MaxWorkers 4, 120 queued gives 2, 200 gives 4, and
        // 500 is capped at 4.
        return Math.Max(
            _minWorkers,
            Math.Min(_eventIndexingOptions.Value.MaxWorkers, _channel.Reader.Count / _workerUpscaleThreshold));
    }
}
