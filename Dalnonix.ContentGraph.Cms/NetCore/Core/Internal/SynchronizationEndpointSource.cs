/*
 * Values returned by GetSource; unlike EventIndexingSource, this enum has no ProjectPublishing
 * member.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

public enum SynchronizationEndpointSource
{
    Other,
    Ui,
    DelayedPublishJob
}
