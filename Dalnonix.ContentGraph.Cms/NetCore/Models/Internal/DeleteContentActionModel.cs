/*
 * Records one deletion activity by activity ID and content GUID, with work ID, language, version
 * status and hard-delete flag as optional details.
 */
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.Models.Internal
{
    /// <summary>
    /// Assists in extracting data we need to build a batch index request
    /// </summary>
    internal class DeleteContentActionModel
    {
        /// <summary>
        /// The optional arguments default to null, so a model built from just the two IDs has every
        /// other property null.
        /// </summary>
        public DeleteContentActionModel(long activityId, Guid contentGuid, int? workId = null,
            System.Globalization.CultureInfo language = null, VersionStatus? versionStatus = null, bool? hardDeleted = null)
        {
            ActivityId = activityId;
            ContentGuid = contentGuid;
            WorkId = workId;
            Language = language;
            VersionStatus = versionStatus;
            HardDeleted = hardDeleted;
        }

        public long ActivityId { get; set; }
        public Guid ContentGuid { get; set; }
        public int? WorkId { get; set; }
        public System.Globalization.CultureInfo Language { get; set; }
        public VersionStatus? VersionStatus { get; set; }
        public bool? HardDeleted { get; set; }

    }
}
