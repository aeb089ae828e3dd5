/*
 * Declares creating a placeholder IContent for a content type; the context argument is optional
 * and defaults to null.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    public interface IDummyContentBuilder
    {
        IContent CreateDummy(ContentType contentType, DummyContentTypeContext context = null);
    }
}
