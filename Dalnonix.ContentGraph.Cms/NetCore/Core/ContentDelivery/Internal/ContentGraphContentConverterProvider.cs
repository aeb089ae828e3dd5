/*
 * Hands the Content Graph content converter to the content API while a Content Graph context is
 * active (indexing or a graph request), ahead of the default converter; otherwise it declines.
 */
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.NetCore.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.ContentDelivery.Internal;

internal sealed class ContentGraphContentConverterProvider : IContentConverterProvider
{
    private readonly IContentGraphContextAccessor _contentGraphContextAccessor;
    private readonly ContentGraphContentConverter _contentGraphContentConverter;

    public ContentGraphContentConverterProvider(IContentGraphContextAccessor contentGraphContextAccessor, ContentGraphContentConverter contentGraphContentConverter)
    {
        _contentGraphContextAccessor = contentGraphContextAccessor;
        _contentGraphContentConverter = contentGraphContentConverter;
    }

    public int SortOrder => 1000;

    public IContentConverter Resolve(IContent content) => _contentGraphContextAccessor.Context == null ? null : _contentGraphContentConverter;
}
