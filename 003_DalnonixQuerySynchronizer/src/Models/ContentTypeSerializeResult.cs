/*
 * Collects the serialized output of a content-type pass: a JSON string per name, custom property
 * type JSON, and the language list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.Query.Synchronizer.Models
{
    public class ContentTypeSerializeResult
    {

        /// <summary>
        /// Every collection is created here, so a new result never exposes a null collection.
        /// </summary>
        public ContentTypeSerializeResult()
        {
            ContentTypeJsons = new Dictionary<string, string>();
            CustomPropertyTypeJsons = new List<CustomPropertyTypeModel>();
            Languages = new List<string>();
        }

        public IEnumerable<string> Languages { get; set; }

        /// <summary>
        /// The setter is private, so callers fill the dictionary in place rather than swap it.
        /// </summary>
        public IDictionary<string, string> ContentTypeJsons { get; private set; }

        public IList<CustomPropertyTypeModel> CustomPropertyTypeJsons { get; private set; }

        /// <summary>
        /// Replaces the list with a fresh copy made by ToList. A null argument throws
        /// ArgumentNullException.
        /// </summary>
        public void SetCustomPropertyTypeJsons(IEnumerable<CustomPropertyTypeModel> customPropertyTypeJsons)
        {
            CustomPropertyTypeJsons = customPropertyTypeJsons.ToList();
        }
    }

    public class CustomPropertyTypeModel
    {
        public string Name { get; set; }
        public string Json { get; set; }
        public IEnumerable<string> Dependencies { get; set; }
    }
}
