/*
 * Lists the properties of a content item as ContentPropertyWrapper objects: first the CLR
 * properties of the type from GetOriginalType, then the PropertyData entries whose names are not
 * among those CLR properties. The dynamic entries cover properties added to the content type
 * outside the class.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    public static class IContentExtensions
    {
        public static IEnumerable<ContentPropertyWrapper> GetIContentProperties(this IContent content)
        {
            // The Select is lazy, so each enumeration of the result creates new wrappers.
            var propsDefinedInClass = content.GetOriginalType().GetProperties()
                .Select(p => new ContentPropertyWrapper(content, p, null));
            // Building this set enumerates the class properties once, so the name filter below is
            // fixed before the result is read.
            var propNamesDefinedInClass = propsDefinedInClass.Select(p => p.Name).ToHashSet();

            //Get additionally added properties in Dynamic Content Type
            var propsFromDynamicPropertyList = ((IContentData) content).Property
                .Where(p => !propNamesDefinedInClass.Contains(p.Name))
                .Select(p => new ContentPropertyWrapper(content, null, p));

            return propsDefinedInClass.Concat(propsFromDynamicPropertyList);
        }
      
    }
   
}
