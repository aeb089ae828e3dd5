/*
 * Describes content to delete by field path. The path always holds the content GUID, then the work
 * id or, when there is none, the language. HardDeleted is counted in equality but never enters the
 * path.
 */
using System;
using Dalnonix.Query.Base.Internal.Helpers;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    public class DeleteByPathModel : IEquatable<DeleteByPathModel>
    {
        public DeleteByPathModel(Guid contentGuid, int? workId = null, string language = null, bool? hardDeleted = null)
        {
            this.ContentGuid = contentGuid;
            this.Language = language;
            this.WorkId = workId;
            this.HardDeleted = hardDeleted;
        }

        internal Guid ContentGuid { get; }
        internal int? WorkId { get; }
        string Language { get; }
        public bool? HardDeleted { get; }

        /// <summary>
        /// The work id wins over the language: when both are set, only the GUID and work id paths
        /// are added.
        /// </summary>
        public override string ToString()
        {
            var pathBuilder = new CGPathBuilder()
                .AddPath("ContentLink.GuidValue", $"{ContentGuid}");

            if (WorkId != null)
            {
                pathBuilder.AddPath("ContentLink.WorkId", $"{WorkId}");
            }
            else if (Language.IsNotNull())
            {
                pathBuilder.AddPath("Language.Name", Language);
            }

            return pathBuilder.Build();
        }

        /// <summary>
        /// Two models are equal when the GUID, work id, language and hard-deleted flag all
        /// match.
        /// </summary>
        public bool Equals(DeleteByPathModel other)
        {
            if (other == null) return false;

            return this.ContentGuid == other.ContentGuid
                && this.WorkId == other.WorkId
                && string.Equals(this.Language, other.Language)
                && this.HardDeleted == other.HardDeleted;
        }

        public override int GetHashCode()
        {
            return this.CalculateHash();
        }

        private int CalculateHash()
        {
            var hash = new HashCode();
            hash.Add(this.ContentGuid);
            hash.Add(this.WorkId);
            hash.Add(this.Language);
            hash.Add(this.HardDeleted);
            return hash.ToHashCode();
        }
    }
}
