/*
 * Declares where a synchronization request came from; GetSource replaces two boolean checks that
 * are marked obsolete.
 */
using System;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

public interface ISyncEndpointEvaluator
{
    [Obsolete("Use GetSource method instead.")]
    bool ShouldSyncDirectlyToSearchEngine();
    [Obsolete("Use GetSource method instead.")]
    bool IsFromUI();
    SynchronizationEndpointSource GetSource();
}
