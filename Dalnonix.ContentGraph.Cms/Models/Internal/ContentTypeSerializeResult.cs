/*
 * Collects the results of serializing content types: the language list, content type metadata
 * keyed by name, custom property types and graph links. SortCustomTypes reorders the property
 * types by their dependencies. ToString then assembles the final JSON by hand, taking content
 * types from the shared content serializer and property types from System.Text.Json.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    public sealed class ContentTypeSerializeResult
    {
        public ContentTypeSerializeResult()
        {
            ContentTypes = new Dictionary<string, ContentTypeMetadata>();
            PropertyTypes = new List<CustomPropertyTypeModel>();
            Languages = new List<string>();
            GraphLinks = new List<IGraphLink>();
        }

        public bool UseTypedFieldNames { get; set; }

        public IEnumerable<string> Languages { get; set; }

        public IDictionary<string, ContentTypeMetadata> ContentTypes { get; }

        public IList<CustomPropertyTypeModel> PropertyTypes { get; }

        public IList<IGraphLink> GraphLinks { get; }

        /// <summary>
        /// Swaps a pair when the earlier type lists the later one's name, plain or in [Name] form,
        /// among its dependencies, then restarts the inner scan; e.g. for [A needing B, B], i=0 and
        /// j=1 swap to [B, A], then j resets to 0 and steps to 1, which leaves B first.
        /// </summary>
        public void SortCustomTypes()
        {
            var types = PropertyTypes;

            for (var i = 0; i < types.Count; i++)
            {
                var placed = new HashSet<CustomPropertyTypeModel> { types[i] };
                for (var j = i + 1; j < types.Count; j++)
                {
                    var type1 = types[i];
                    var type2 = types[j];

                    if ((type1.Dependencies.Contains(type2.Name) ||
                        type1.Dependencies.Contains($"[{type2.Name}]")) && placed.Add(type2))
                    {
                        Swap(types, i, j);
                        j = i;
                    }
                }
            }
        }

        private static void Swap<T>(IList<T> list, int i, int j)
        {
            (list[j], list[i]) = (list[i], list[j]);
        }

        private IDictionary<string, string> GetContentTypeJsons()
        {
            return ContentTypes.ToDictionary(m => m.Key, m => ContentSerializer.SerializeContent(m.Value));
        }

        /// <summary>
        /// Writes e.g.
        /// {"useTypedFieldNames":true,"languages":["en"],"contentTypes":[...],"propertyTypes":[...],"links":{"name":
        /// {"from": "x","to": "y"}}}; the bool text is lowered from True, dictionary keys are
        /// dropped, and an empty language list gives [""].
        /// </summary>
        public override string ToString()
            => new StringBuilder()
                .Append("{\"useTypedFieldNames\":")
                .Append(UseTypedFieldNames.ToString().ToLower(CultureInfo.InvariantCulture))
                .Append(",\"languages\":[\"")
                .AppendJoin("\",\"", Languages)
                .Append("\"],\"contentTypes\":[")
                .AppendJoin(",", GetContentTypeJsons().Select(o=>o.Value))
                .Append("],\"propertyTypes\":[")
                .AppendJoin(",", PropertyTypes.Select(o => SerializeIgnoreNull(o.PropertyTypeMetadata)))
                .Append("],\"links\":{")
                .AppendJoin(", ", GraphLinks.Select(graphLink => $"\"{graphLink.Name}\": {{" +
                                                                 $"\"from\": \"{graphLink.From}\"" +
                                                                 $",\"to\": \"{graphLink.To}\"}}"))
                .Append("}}").ToString();

        /// <summary>
        /// Omits null members of the property type metadata from the JSON.
        /// </summary>
        private static string SerializeIgnoreNull(PropertyTypeMetadata propertyTypeMetadata)
        {
            return JsonSerializer.Serialize(
                propertyTypeMetadata,
                new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                });
        }
    }
}
