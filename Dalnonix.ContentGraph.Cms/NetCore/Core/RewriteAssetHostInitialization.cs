/*
 * Rewrites URLs generated for media during indexing so that they use the primary host of the site
 * in the URL context. Initialization resolves the indexer, the repository and the URL event
 * source, then subscribes to generated-URL events, and uninitialization unsubscribes. The handler
 * acts only while the indexing scope reports IsIndexing, and only for absolute URLs that have a
 * host context and a non-empty, non-external content link.
 */
using Microsoft.Extensions.DependencyInjection;
using EPiServer;
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Web;
using Dalnonix.ContentGraph.Cms.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core;

[InitializableModule]
[ModuleDependency(typeof(global::EPiServer.Initialization.CmsCoreInitialization))]
public class RewriteAssetHostInitialization : IInitializableModule
{
    private IContentIndexer _contentIndexer;
    private IContentRepository _contentRepository;
    private IContentUrlGeneratorEvents _contentUrlGeneratorEvents;

    public void Initialize(InitializationEngine context)
    {
        _contentIndexer = context.Locate.Advanced.GetRequiredService<IContentIndexer>();
        _contentRepository = context.Locate.Advanced.GetRequiredService<IContentRepository>();
        _contentUrlGeneratorEvents = context.Locate.Advanced.GetRequiredService<IContentUrlGeneratorEvents>();
        _contentUrlGeneratorEvents.GeneratedUrl += RewriteAssetHost;
    }

    public void Uninitialize(InitializationEngine context)
    {
        _contentUrlGeneratorEvents.GeneratedUrl -= RewriteAssetHost;
    }

    /// <summary>
    /// Each early return leaves the URL as the generator built it.
    /// </summary>
    private void RewriteAssetHost(object sender, UrlGeneratorEventArgs e)
    {
        if (_contentIndexer?.IndexingScope?.IsIndexing != true) // indexing job starts
        {
            return;
        }

        if (e.Context.Host == null) // fallback to default host
        {
            return;
        }

        if (e.Context.Url.IsPathRelative)
        {
            return;
        }

        var contentLink = e.Context.ContentLink;
        if (ContentReference.IsNullOrEmpty(contentLink) || contentLink.IsExternalProvider) // skip TinyMCE external images, etc
        {
            return;
        }

        // we need to replace the host header to display the right asset URL for each site
        var requestHost = e.Context.Host?.Site?.Hosts?.FirstOfType(HostDefinitionType.Primary);
        if (requestHost == null)
        {
            return;
        }

        // Only media get the new scheme, host and port, and other content keeps its URL. The
        // rewritten result is marked as not cacheable, so this indexing-time URL is not stored as
        // a cacheable result.
        var content = _contentRepository.Get<IContent>(contentLink);
        if (content is IContentMedia)
        {
            e.Context.Url.Host = requestHost.Url.Host;
            e.Context.Url.Port = requestHost.Url.Port;
            e.Context.Url.Scheme = requestHost.Url.Scheme;
            e.IsCacheable = false;
        }
    }
}
