/*
 * Builds the JSON body that selects index documents to delete by field paths, and compares
 * deletions by content GUID, work ID, language and hard-deleted flag.
 */
using System;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    public class DeleteByPathModel : IEquatable<DeleteByPathModel>
    {
        /// <summary>
        /// When set, field names get type suffixes such as $$String and $$Int.
        /// </summary>
        private readonly bool _preventFieldCollision;

        public DeleteByPathModel(Guid contentGuid, int? workId = null, string language = null, bool? hardDeleted = null, bool preventFieldCollision = false)
        {
            ContentGuid = contentGuid;
            Language = language;
            WorkId = workId;
            HardDeleted = hardDeleted;
            _preventFieldCollision = preventFieldCollision;
        }

        internal Guid ContentGuid { get; }

        internal int? WorkId { get; }

        internal string Language { get; }

        public bool? HardDeleted { get; }

        public override string ToString()
        {
            var contentLinkRemoveColumn = _preventFieldCollision ? "ContentLink.GuidValue$$String" : "ContentLink.GuidValue";

            // A work ID takes precedence and leaves the language out; e.g. GUID g with work ID 5
            // gives {"paths":[["ContentLink.GuidValue","g"],["ContentLink.WorkId","5"]]}.
            if (WorkId.HasValue)
            {
                var contentLinkWorkIdRemoveColumn = _preventFieldCollision ? "ContentLink.WorkId$$Int" : "ContentLink.WorkId";

                return $"{{\"paths\":[[\"{contentLinkRemoveColumn}\",\"{ContentGuid}\"],[\"{contentLinkWorkIdRemoveColumn}\",\"{WorkId}\"]]}}";
            }

            if (Language != null)
            {
                var languageNameRemoveColumn = _preventFieldCollision ? "Language.Name$$String" : "Language.Name";

                return $"{{\"paths\":[[\"{contentLinkRemoveColumn}\",\"{ContentGuid}\"],[\"{languageNameRemoveColumn}\",\"{Language}\"]]}}";
            }

            // With neither a work ID nor a language, only the GUID path is sent.
            return $"{{\"paths\":[[\"{contentLinkRemoveColumn}\",\"{ContentGuid}\"]]}}";
        }

        /// <summary>
        /// Two models are equal when the GUID, work id, language and hard-deleted flag all match.
        /// HardDeleted counts here although it is not written, while the collision flag changes
        /// the output but not equality.
        /// </summary>
        public bool Equals(DeleteByPathModel other)
        {
            if (other == null) return false;
            return ContentGuid == other.ContentGuid
                && WorkId == other.WorkId
                && string.Equals(Language, other.Language)
                && HardDeleted == other.HardDeleted;
        }

        public override int GetHashCode()
        {
            return CalculateHash();
        }

        private int CalculateHash()
        {
            var hash = new HashCode();
            hash.Add(ContentGuid);
            hash.Add(WorkId);
            hash.Add(Language);
            hash.Add(HardDeleted);

            return hash.ToHashCode();
        }
    }
}
