/*
 * Extracts media data whenever media content is saved, as long as the ExtractMedia query option is
 * on. Initialize resolves the extractor, content events, options and logger from the service
 * locator, and subscribes to SavedContent only when the option is set. Uninitialize reads the same
 * cached option to decide whether to unsubscribe. Each save runs the extraction synchronously on
 * the event thread. Any failure is logged as a warning, so no exception reaches the code that
 * raised the event.
 */
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.NetCore.Core;
using System;
using System.Threading;

namespace Dalnonix.ContentGraph.Cms.NetCore;

[InitializableModule]
internal sealed class MediaExtractionModule : IInitializableModule
{
    private BlobCachingMediaExtractor _blobCachingMediaExtractor;
    private IContentEvents _contentEvents;
    private QueryOptions _queryOption;
    private ILogger<MediaExtractionModule> _logger;

    public void Initialize(InitializationEngine context)
    {
        _blobCachingMediaExtractor = context.Locate.Advanced.GetRequiredService<BlobCachingMediaExtractor>();
        _contentEvents = context.Locate.Advanced.GetRequiredService<IContentEvents>();
        _queryOption = context.Locate.Advanced.GetRequiredService<IOptions<QueryOptions>>().Value;
        _logger = context.Locate.Advanced.GetRequiredService<ILogger<MediaExtractionModule>>();
        if(_queryOption.ExtractMedia)
        {
            _contentEvents.SavedContent += OnSavedContent;
        }
    }

    public void Uninitialize(InitializationEngine context)
    {
        if (_queryOption.ExtractMedia)
        {
            _contentEvents.SavedContent -= OnSavedContent;
        }
    }

    private void OnSavedContent(object sender, ContentEventArgs args)
    {
        // Other event argument types and non-media content are ignored.
        if (args is not SaveContentEventArgs
            || args.Content is not IContentMedia media)
        {
            return;
        }
        try
        {
            // Blocks until the async extraction finishes; CancellationToken.None means it cannot
            // be cancelled from here.
            _blobCachingMediaExtractor.ExtractMediaAsync(media, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "An exception occurred while extracting content: {contentLink}, media data might be missing.", media.ContentLink);
        }
    }
}
