/*
 * One operation of a bulk stream: an action line naming the document id and language, followed
 * for an index operation by the document itself, one JSON value per line.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.Query.Base.Api.Models
{
    public abstract class StreamOperation
    {
        internal abstract string Action { get; }

        [JsonPropertyName("_id")]
        public Id Id { get; set; }

        [JsonPropertyName("language_routing")]
        public string LanguageRouting { get; set; }

        /// <summary>The document line written after the action line, if any.</summary>
        [JsonIgnore]
        internal virtual object Body => null;

        public virtual bool IsValid() => !string.IsNullOrEmpty(Id?.Value);
    }

    public class StreamIndexOperation<T> : StreamOperation
    {
        internal override string Action => "index";

        [JsonIgnore]
        public T Document { get; set; }

        /// <summary>"new" sends the document to the new deployment of a smooth rebuild.</summary>
        [JsonPropertyName("version")]
        public string Version { get; set; }

        [JsonPropertyName("hashVersion")]
        public string HashVersion { get; set; }

        internal override object Body => Document;

        public override bool IsValid() => base.IsValid() && Document != null;
    }

    public class StreamDeleteOperation : StreamOperation
    {
        internal override string Action => "delete";
    }

    public class StreamResponse
    {
        public string JournalId { get; set; }
    }
}
