/*
 * Exposes a settable synchronization context and a generic getter limited to
 * GraphSynchronizationContext and its subtypes.
 */
namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization
{
    internal interface IGraphSynchronizationContextAccessor
    {
        GraphSynchronizationContext Context { get; set; }

        T GetContext<T>() where T : GraphSynchronizationContext;
    }
}
