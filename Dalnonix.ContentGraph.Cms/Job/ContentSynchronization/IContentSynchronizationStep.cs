/*
 * Maps endpoint sources to event indexing sources and defines the event context, the batch record
 * and the exception used by content synchronization. An event context built from Ui or
 * DelayedPublishJob skips the hash check and reports that the event hub should not be used; any
 * other source keeps the hash check and uses the event hub.
 */
using System;

using EPiServer.Core;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Dalnonix.ContentGraph.Cms.Core;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.Services.Internal;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization;
internal static class SynchronizationEndpointSourceExtensions
{
    /// <summary>
    /// Only Ui and DelayedPublishJob map to matching values; every other source becomes Other.
    /// </summary>
    public static EventIndexingSource ToEventIndexingSource(this SynchronizationEndpointSource source)
        => source switch
        {
            SynchronizationEndpointSource.Ui => EventIndexingSource.Ui,
            SynchronizationEndpointSource.DelayedPublishJob => EventIndexingSource.DelayedPublishJob,
            _ => EventIndexingSource.Other
        };
}

internal sealed class GraphEventIndexingSynchronizationContext : GraphSynchronizationContext
{
    public EventIndexingSource Source
    {
        get;
        set;
    }

    /// <summary>
    /// True for every source except Ui and DelayedPublishJob, the same pair that sets SkipHashCheck
    /// in the constructor.
    /// </summary>
    public bool ShouldUseEventHub => Source is not (EventIndexingSource.Ui or EventIndexingSource.DelayedPublishJob);

    public GraphEventIndexingSynchronizationContext(EventIndexingSource source)
    {
        Source = source;
        // SkipHashCheck is fixed at construction, so changing Source later does not update it,
        // while ShouldUseEventHub follows the current Source.
        SkipHashCheck = source is EventIndexingSource.Ui or EventIndexingSource.DelayedPublishJob;
    }
}

/// <summary>
/// Size is fixed at creation; Response is null until it is set.
/// </summary>
internal sealed record ContentSynchronizationBatch(int Size)
{
    public Response? Response
    {
        get;
        set;
    }
}

internal sealed class ContentSynchronizationException : Exception
{
    public ContentSynchronizationException(string message, Exception innerException) : base(message, innerException)
    {

    }

    public ContentSynchronizationException(string message) : base(message)
    {

    }
}
