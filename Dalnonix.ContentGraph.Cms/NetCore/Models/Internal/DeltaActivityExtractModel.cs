/*
 * Collects extracted changes: deleted and modified content actions, changed content type names,
 * whether a content type was deleted, and the last activity ID processed, with both lists starting
 * empty.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.Models.Internal
{
    internal sealed class DeltaActivityExtractModel
    {
        public List<DeleteContentActionModel> DeletedContentActions { get; set; } = new List<DeleteContentActionModel>();

        public List<ModifiedContentActivityModel> ModifiedContentActions { get; set; } = new List<ModifiedContentActivityModel>();

        public List <string> ChangedContentTypes { get; set; } = new List<string>();

        public bool ContentTypeDeleted { get; set; }

        public long LastProcessedActivityId { get; set; }
    }
}
