/*
 * Identifies one content version to delete by content GUID, language and version status.
 */
using System;
using EPiServer.Core;
using Dalnonix.Query.Synchronizer.Core;

namespace Dalnonix.Query.Synchronizer.Models
{
    public class DeleteItemModel
    {
        public DeleteItemModel(Guid contentGuid, string language, VersionStatus status)
        {
            ContentGuid = contentGuid;
            Language = language;
            Status = status;
        }

        /// <summary>
        /// Recomputed through ContentIndexer.GetId on each read; ToString returns the same value.
        /// </summary>
        public string Id => ContentIndexer.GetId(ContentGuid, Language, Status);

        public Guid ContentGuid { get; private set; }

        public string Language { get; private set; }

        public VersionStatus Status { get; private set; }

        public override string ToString()
        {
            return Id;
        }
    }
}
