/*
 * Model for round-tripping a content type payload through Newtonsoft.Json; the attributes fix the
 * JSON field names it reads and writes.
 */
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.NetCore.Models
{
    public class ContentTypeDeserializerResult
    {
        [JsonProperty("useTypedFieldNames")]
        public bool UseTypedFieldNames { get; set; }

        /// <summary>
        /// A settable list, so the language filter can replace it with a cleaned copy.
        /// </summary>
        [JsonProperty("languages")]
        public IList<string> Languages { get; set; }

        [JsonProperty("contentTypes")]
        public IEnumerable<ContentTypeMetadata> ContentTypes { get; set; }

        [JsonProperty("propertyTypes")]
        public IEnumerable<PropertyTypeMetadata> PropertyTypes { get; set; }

        [JsonProperty("links")]
        public object Links { get; set; }
    }
}
