/*
 * Loads content types from the CMS. It returns every type, including ones the serializer does not
 * support and optionally logging those, or returns the descendants of a given ancestor type.
 */
using EPiServer.DataAbstraction;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    public interface IContentTypeLoader
    {
        /// <summary>
        /// Retrieves EPiServer's content types.
        /// </summary>
        /// <remarks>
        /// This method retrieves ALL content types even the unsupported ones in the serializer, use <see cref="IContentSerializer.SupportedContentBaseTypes"/>
        /// to determine whether a given content type is supported.
        /// </remarks>
        ContentType[] GetContentTypes(bool logUnsupportedContentTypes = false);

        ContentType[] GetDescendants(ContentType ancestor);
    }
}
