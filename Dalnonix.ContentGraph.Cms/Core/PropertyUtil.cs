/*
 * Decides whether a content type property counts as searchable. It returns true when the
 * property's definition is flagged Searchable, or when the key is "Content" on a Media, Image or
 * Video type. Both name matches are exact and case-sensitive.
 */
using System.Linq;
using EPiServer.DataAbstraction;

namespace Dalnonix.ContentGraph.Cms.Core
{
    public class PropertyUtil : IPropertyUtil
    {
        public bool IsSearchable(ContentType contentType, string propertyKey)
        {
            var contentTypeProperty = contentType.PropertyDefinitions.SingleOrDefault(x => x.Name == propertyKey);
            if (contentTypeProperty?.Searchable == true)
            {
                return true;
            }

            if (contentType.Base == ContentTypeBase.Media || contentType.Base == ContentTypeBase.Image ||
                contentType.Base == ContentTypeBase.Video)
            {
                if (propertyKey.Equals("Content")) // "Content" is not in PropertyDefinitions.
                {
                    return true;
                }
            }

            return false;
        }
    }
}
