/*
 * Marks an operation that a worker may process together with the queued operations of its type.
 */
namespace Dalnonix.ContentGraph.Cms.Core.EventIndexing.Internal
{
    internal interface IEventBatchableOperation
    {
    }
}
