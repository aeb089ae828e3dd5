/*
 * Contract that supplies content types as an array.
 */
using EPiServer.DataAbstraction;

namespace Dalnonix.ContentGraph.Cms.Core
{
    public interface IContentTypeLoader
    {
        ContentType[] GetContentTypes();
    }
}
