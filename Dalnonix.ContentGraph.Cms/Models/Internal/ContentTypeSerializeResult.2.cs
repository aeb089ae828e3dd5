/*
 * Collects what one content sync request needs (content type metadata keyed by string, custom
 * property type JSON fragments, languages and graph links) and renders it as a single JSON
 * document in ToString. SortCustomTypes swaps the property type list for a reordered one, and
 * ToString emits that list in whatever order it then holds.
 */
using System.Collections.Generic;
using System.Linq;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    public class ContentTypeSerializeResult
    {
        /// <summary>
        /// The collections start empty, so ToString never meets a null unless a caller sets
        /// Languages to null.
        /// </summary>
        public ContentTypeSerializeResult()
        {
            ContentTypes = new Dictionary<string, ContentTypeMetadata>();
            CustomPropertyTypeJsons = new List<CustomPropertyTypeModel>();
            Languages = new List<string>();
            GraphLinks = new List<IGraphLink>();
        }

        public bool UseTypedFieldNames { get; set; }
        public IEnumerable<string> Languages { get; set; }
        public IDictionary<string, ContentTypeMetadata> ContentTypes { get; private set; }
        public IList<CustomPropertyTypeModel> CustomPropertyTypeJsons { get; private set; }
        public IList<IGraphLink> GraphLinks { get; private set; }

        /// <summary>
        /// Moves each property type behind its dependencies: when array[i] lists array[j]'s name,
        /// either plain or in brackets, the two swap and the scan for position i starts again.
        /// Example: [A needing B, B] becomes [B, A].
        /// </summary>
        public void SortCustomTypes()
        {
            CustomPropertyTypeModel[] array = CustomPropertyTypeJsons.ToArray();

            for (int i = 0; i < array.Length; i++)
            {
                var placed = new HashSet<CustomPropertyTypeModel> { array[i] };
                for (int j = i + 1; j < array.Length; j++)
                {
                    // Only first-level dependency is checked. (One of) deeper-lying dependencies will be evaluated later.
                    if ((array[i].Dependencies.Contains(array[j].Name) || array[i].Dependencies.Contains($"[{array[j].Name}]")) && placed.Add(array[j]))
                    {
                        var temp = array[i];
                        array[i] = array[j];
                        array[j] = temp;

                        // Restarting j means the type just moved into position i is checked
                        // against the later entries.
                        j = i;
                    }
                }
            }

            // The result is a new list, not the old one reordered, so the property's private
            // setter is used here.
            CustomPropertyTypeJsons = array.ToList();
        }

        private IDictionary<string, string> GetContentTypeJsons()
        {
            return this.ContentTypes.ToDictionary(m => m.Key, m => ContentSerializer.SerializeContent(m.Value));
        }

        public override string ToString()
        {
            // bool.ToString gives "True" or "False", and lowering it yields the JSON literal true
            // or false.
            var useTypedFieldNames = this.UseTypedFieldNames.ToString().ToLower();
            // Joining with "," between quotes and then wrapping in [" "] turns en and sv into
            // ["en","sv"]; an empty list gives [""].
            var languages = string.Join("\",\"", Languages);
            var contentTypes = string.Join(",", GetContentTypeJsons().Select(o => o.Value).ToArray());
            var propertyTypes = string.Join(",", CustomPropertyTypeJsons.Select(o => o.Json));
            // Each link becomes a member of one JSON object, keyed by the link name, holding from
            // and to strings.
            var links = string.Join(", ", GraphLinks.Select((graphLink) =>
                $"\"{graphLink.Name}\": {{\"from\": \"{graphLink.From}\",\"to\": \"{graphLink.To}\"}}"
            ));
            // The pieces are joined as plain text, so each property type Json must already be a
            // complete JSON value.
            return "{\"useTypedFieldNames\":" + useTypedFieldNames + ",\"languages\":[\"" + languages + "\"],\"contentTypes\":[" + contentTypes + "],\"propertyTypes\":[" + propertyTypes + "],\"links\":{" + links + "}}";
        }
    }
}
