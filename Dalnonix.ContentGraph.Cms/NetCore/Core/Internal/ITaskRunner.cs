/*
 * Declares running a synchronous action or an asynchronous delegate, each returning a Task.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

public interface ITaskRunner
{
  Task Run(Action action);

  Task RunAsync(Func<Task> action);
}
