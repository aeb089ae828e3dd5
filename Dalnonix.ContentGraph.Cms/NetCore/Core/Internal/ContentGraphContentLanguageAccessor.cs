/*
 * Wraps another language accessor. While the content indexer's indexing scope reports that it is
 * indexing, reads and writes of the language go to a value held per async flow. Outside indexing,
 * every call passes straight to the wrapped accessor. The indexer is resolved on first use.
 */
using System.Globalization;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

internal sealed class ContentGraphContentLanguageAccessor : IContentLanguageAccessor
{
    private static readonly AsyncLocal<CultureInfo?> CurrentContentLanguage = new AsyncLocal<CultureInfo?>();
    private readonly IContentLanguageAccessor _inner;
    private readonly Lazy<IContentIndexer> _contentIndexer;

    public ContentGraphContentLanguageAccessor(
        IContentLanguageAccessor inner,
        ServiceAccessor<IContentIndexer> contentIndexer)
    {
        _inner = inner;
        _contentIndexer = new Lazy<IContentIndexer>(() => contentIndexer());
    }

    public CultureInfo Language
    {
        get
        {
            if (_contentIndexer.Value.IndexingScope?.IsIndexing == true)
            {
                // The first read within an indexing flow seeds the value from the wrapped
                // accessor, and later reads in that flow reuse it.
                return CurrentContentLanguage.Value ??= _inner.Language;
            }

            return _inner.Language;
        }
        set
        {
            if (_contentIndexer.Value.IndexingScope?.IsIndexing == true)
            {
                CurrentContentLanguage.Value = value;
                return;
            }

            _inner.Language = value;
        }
    }
}
