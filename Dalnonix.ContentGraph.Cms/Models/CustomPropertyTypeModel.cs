/*
 * Collects the results of serializing content types: a JSON string per content type in a
 * dictionary, custom property type JSON with its dependencies, and languages. Every collection
 * starts empty, so callers can add to it without null checks.
 */
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Models
{
    public class ContentTypeSerializeResult
    {
        public ContentTypeSerializeResult()
        {
            ContentTypeJsons = new Dictionary<string, string>();
            CustomPropertyTypeJsons = new List<CustomPropertyTypeModel>();
            Languages = new List<string>();
        }
        public IEnumerable<string> Languages { get; set; }
        public IDictionary<string, string> ContentTypeJsons { get; private set; }

        public IList<CustomPropertyTypeModel> CustomPropertyTypeJsons { get; private set; }

        public void SetCustomPropertyTypeJsons(IEnumerable<CustomPropertyTypeModel> customPropertyTypeJsons)
        {
            // Copies the input into a new list, so later changes to the caller's sequence don't
            // reach it. A null argument throws.
            CustomPropertyTypeJsons = new List<CustomPropertyTypeModel>(customPropertyTypeJsons);
        }
    }

    public class CustomPropertyTypeModel
    {
        public string Name { get; set; }

        public string Json { get; set; }

        public IEnumerable<string> Dependencies { get; set; }
    }
}
