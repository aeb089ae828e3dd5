/*
 * Collects serializer output: content type JSON keyed by string, custom property type models and
 * languages, all starting empty in the constructor.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.Query.Synchronizer.Models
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

        /// <summary>
        /// Copies the input into a new list, replacing rather than appending; a null argument makes
        /// ToList throw.
        /// </summary>
        public void SetCustomPropertyTypeJsons(IEnumerable<CustomPropertyTypeModel> customPropertyTypeJsons)
        {
            CustomPropertyTypeJsons = customPropertyTypeJsons.ToList();
        }
    }
}
