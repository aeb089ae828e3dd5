/*
 * Three switches for event-driven indexing, registered as an options class; MakeSame copies all
 * three from another instance onto this one and returns this one so calls can be chained.
 */
using EPiServer.ServiceLocation;

namespace Dalnonix.ContentGraph.Cms.Configuration;

[Options]
public class EventIndexingOptions
{
    public bool Enable { get; set; } = true;

    public bool SyncContentTypesOnInit { get; set; } = false;

    public bool SyncContentsInParallelTaskAndForget { get; set; } = true;

    public EventIndexingOptions MakeSame(EventIndexingOptions source)
    {
        this.Enable = source.Enable;
        this.SyncContentTypesOnInit = source.SyncContentTypesOnInit;
        this.SyncContentsInParallelTaskAndForget = source.SyncContentsInParallelTaskAndForget;

        return this;
    }
}
