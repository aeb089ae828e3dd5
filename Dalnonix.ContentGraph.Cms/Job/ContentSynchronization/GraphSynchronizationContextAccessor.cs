/*
 * Exposes the current synchronization context through an AsyncLocal, so each async flow sees its
 * own context and flows started from it inherit it.
 */
using System.Threading;

namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization
{
    internal sealed class GraphSynchronizationContextAccessor : IGraphSynchronizationContextAccessor
    {
        private static readonly AsyncLocal<ContentIndexingContextHolder> ContextHolder = new();
            
        public GraphSynchronizationContext Context
        {
            get => ContextHolder.Value?.Context;
            // Setting null clears the value; any other context is wrapped in a new holder.
            set => ContextHolder.Value = value == null ? null : new ContentIndexingContextHolder(value);
        }
        
        private sealed class ContentIndexingContextHolder
        {
            public readonly GraphSynchronizationContext Context;

            public ContentIndexingContextHolder(GraphSynchronizationContext context)
            {
                Context = context;
            }
        }

        /// <summary>
        /// Returns null when no context is set or the current one is not a T.
        /// </summary>
        public T GetContext<T>() where T : GraphSynchronizationContext
        {
            return Context as T;
        }
    }
}
