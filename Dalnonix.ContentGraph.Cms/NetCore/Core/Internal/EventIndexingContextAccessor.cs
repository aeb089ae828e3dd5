/*
 * Holds the event indexing context in a static async-local slot, so every accessor instance reads
 * and writes the value of the current async flow.
 */
using System.Threading;
using Dalnonix.ContentGraph.Cms.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    internal sealed class EventIndexingContextAccessor : IEventIndexingContextAccessor
    {
        private static readonly AsyncLocal<EventIndexingContext> ContextHolder = new AsyncLocal<EventIndexingContext>();

        public EventIndexingContext Context
        {
            get => ContextHolder.Value;
            set => ContextHolder.Value = value;
        }
    }
}
