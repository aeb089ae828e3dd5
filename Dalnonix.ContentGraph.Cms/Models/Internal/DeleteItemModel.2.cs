/*
 * Describes one content version to delete, identified by GUID, work id, language and version
 * status. Its Id and its text form both come from ContentIndexer.GetId, built from those four
 * values.
 */
using System;
using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.Query.Base.Internal.Helpers;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    public class DeleteItemModel : IEquatable<DeleteItemModel>
    {
        /// <summary>
        /// Recomputed from the four identity values on every read; HardDeleted plays no part in it.
        /// </summary>
        public string Id => ContentIndexer.GetId(ContentGuid, WorkID, Language, Status);

        public DeleteItemModel(Guid contentGuid, int? workID, string language, VersionStatus? status, bool? hardDeleted)
        {
            this.ContentGuid = contentGuid;
            this.Language = language;
            this.Status = status;
            this.WorkID = workID;
            this.HardDeleted = hardDeleted;
        }

        public Guid ContentGuid { get; }
        public int? WorkID { get; }
        public string Language { get; }
        public VersionStatus? Status { get; }

        /// <summary>
        /// The only settable member, and it is hashed, so changing it after construction changes
        /// which models compare equal.
        /// </summary>
        public bool? HardDeleted { get; set; }

        public bool Equals(DeleteItemModel other)
        {
            if (other == null) return false;

            return this.CalculateHash() == other?.CalculateHash();
        }

        public override string ToString()
        {
            return Id;
        }

        private int CalculateHash()
        {
            var hash = new HashCode();
            hash.Add(this.ContentGuid);
            hash.Add(this.WorkID);
            hash.Add(this.Language);
            hash.Add(this.Status);
            hash.Add(this.HardDeleted);
            return hash.ToHashCode();
        }
    }
}
