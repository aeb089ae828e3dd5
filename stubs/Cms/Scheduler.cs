// Stand-in for the CMS host program: the EPiServer.Scheduler types that the module calls. Jobs run
// at once when started; the stand-in keeps no timetable.
using System.Collections.Concurrent;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Scheduler;

public abstract class ScheduledJobBase
{
    public bool IsStoppable { get; protected set; }

    public event EventHandler<string> StatusChanged;

    public abstract string Execute();

    public virtual void Stop() { }

    protected virtual void OnStatusChanged(string statusMessage) => StatusChanged?.Invoke(this, statusMessage);
}

public interface IScheduledJobExecutor
{
    Task<string> StartAsync(ScheduledJob job);

    void Cancel(Guid jobId);
}

/// <summary>Creates the job class from the container and runs it on a background task.</summary>
internal sealed class ScheduledJobExecutor(IServiceProvider serviceProvider, IScheduledJobRepository repository) : IScheduledJobExecutor
{
    private readonly ConcurrentDictionary<Guid, ScheduledJobBase> _running = new();

    public Task<string> StartAsync(ScheduledJob job) => Task.Run(() =>
    {
        var type = Type.GetType($"{job.TypeName}, {job.AssemblyName}", true);
        var instance = (ScheduledJobBase)ActivatorUtilities.GetServiceOrCreateInstance(serviceProvider, type);
        if (!_running.TryAdd(job.ID, instance))
        {
            return job.LastExecutionMessage;
        }

        instance.StatusChanged += (_, message) => job.CurrentStatusMessage = message;
        job.IsRunning = true;
        try
        {
            job.LastExecutionMessage = instance.Execute();
            job.HasLastExecutionFailed = false;
        }
        catch (Exception exception)
        {
            job.LastExecutionMessage = exception.Message;
            job.HasLastExecutionFailed = true;
        }
        finally
        {
            job.IsRunning = false;
            job.LastExecution = DateTime.Now;
            _running.TryRemove(job.ID, out _);
            repository.Save(job);
        }

        return job.LastExecutionMessage;
    });

    public void Cancel(Guid jobId)
    {
        if (_running.TryGetValue(jobId, out var instance) && instance.IsStoppable)
        {
            instance.Stop();
        }
    }
}
