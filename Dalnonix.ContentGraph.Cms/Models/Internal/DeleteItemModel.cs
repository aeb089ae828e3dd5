/*
 * Describes one index item to delete; its Id and its text form both come from ContentIndexer.GetId
 * over the GUID, work ID, language and version status.
 */
using System;
using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.Core;

namespace Dalnonix.ContentGraph.Cms.Models.Internal;

    public class DeleteItemModel : IEquatable<DeleteItemModel>
    {
        public DeleteItemModel(
            Guid contentGuid,
            int? workID,
            string language,
            VersionStatus? status,
            bool? hardDeleted)
        {
            ContentGuid = contentGuid;
            Language = language;
            Status = status;
            WorkID = workID;
            HardDeleted = hardDeleted;
        }

        public string Id => ContentIndexer.GetId(ContentGuid, WorkID, Language, Status);
        public Guid ContentGuid { get; }
        public int? WorkID { get; }
        public string Language { get; }
        public VersionStatus? Status { get; }
        /// <summary>
        /// The only settable member; it is part of the hash, so changing it changes equality.
        /// </summary>
        public bool? HardDeleted { get; set; }

        /// <summary>
        /// Compares combined hashes of the GUID, work ID, language, status and hard-deleted flag;
        /// null is never equal.
        /// </summary>
        public bool Equals(DeleteItemModel other)
        {
            if (other == null) return false;
            return this.CalculateHash() == other.CalculateHash();
        }

        public override string ToString()
            => Id;
        
        private int CalculateHash()
        {
            var hash = new HashCode();
            hash.Add(ContentGuid);
            hash.Add(WorkID);
            hash.Add(Language);
            hash.Add(Status);
            hash.Add(HardDeleted);

            return hash.ToHashCode();
        }

    }
