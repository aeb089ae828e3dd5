/*
 * Identifies one language version of a content item for removal from the index, and serializes as
 * its id, language and status.
 */
using System;
using Dalnonix.Query.Synchronizer.Core;
using EPiServer.Core;
using System.Text.Json.Serialization;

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
        /// Recomputed from the three stored values on every read, so it always matches them.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id => ContentIndexer.GetId(ContentGuid, Language, Status);

        /// <summary>
        /// Has no JsonPropertyName, so System.Text.Json writes it under its C# name "ContentGuid".
        /// </summary>
        public Guid ContentGuid { get; private set; }

        [JsonPropertyName("language")]
        public string Language { get; private set; }

        [JsonPropertyName("status")]
        public VersionStatus Status { get; private set; }

        /// <summary>
        /// Returning Id lets the item print as its index id in logs and joined strings.
        /// </summary>
        public override string ToString()
        {
            return Id;
        }
    }
}
