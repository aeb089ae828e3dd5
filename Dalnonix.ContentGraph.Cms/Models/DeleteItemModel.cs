/*
 * Identifies one content item or version to remove from the index by its guid, work id, language
 * and status. Id is recomputed through ContentIndexer.GetId on every read, and ToString returns
 * the same value.
 */
using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.Core;
using System;

namespace Dalnonix.ContentGraph.Cms.Models
{
    public class DeleteItemModel
    {
        public DeleteItemModel(Guid contentGuid, int? workID, string language, VersionStatus? status)
        {
            ContentGuid = contentGuid;
            Language = language;
            Status = status;
            WorkID = workID;
        }
        public string Id => ContentIndexer.GetId(ContentGuid, WorkID, Language, Status);
        public Guid ContentGuid { get; private set; }
        public int? WorkID { get; private set; }
        public string Language { get; private set; }
        public VersionStatus? Status { get; private set; }

        public override string ToString()
        {
            return Id;
        }
    }
}
