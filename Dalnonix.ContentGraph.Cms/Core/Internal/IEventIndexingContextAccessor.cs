/*
 * Internal holder for the current EventIndexingContext, which can be both read and replaced.
 */
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.Internal;

internal interface IEventIndexingContextAccessor
{
    /// <summary>
    /// Retrieves the <see cref="EventIndexingContext"/> from this instance.
    /// </summary>
    public EventIndexingContext Context { get; set; }
}
