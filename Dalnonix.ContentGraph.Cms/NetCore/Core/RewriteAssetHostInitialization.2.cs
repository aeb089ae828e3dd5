/*
 * While content is being indexed, rewrites generated absolute URLs of media content to use the
 * scheme, host and port of the site's Media host definition. The module hooks the URL generator
 * event on initialization and unhooks it on shutdown. Outside an indexing scope the handler does
 * nothing.
 */
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Web;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.ContentGraph.Cms.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    /// <summary>
    /// Runs after CMS core initialization, once the services located in Initialize are available.
    /// </summary>
    [InitializableModule]
    [ModuleDependency(typeof(EPiServer.Initialization.CmsCoreInitialization))]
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

        private void RewriteAssetHost(object sender, UrlGeneratorEventArgs e)
        {
            // Negating a nullable bool keeps null as null, so a missing indexer or scope becomes
            // true through the ?? and the handler returns. Only IsIndexing being true lets it
            // continue.
            if (!_contentIndexer?.IndexingScope?.IsIndexing ?? true)
            {
                return;
            }

            if (e.Context.Host == null)
            {
                return;
            }

            const EPiServer.Web.HostDefinitionType type = EPiServer.Web.HostDefinitionType.Media;

            // Relative URLs carry no host to rewrite.
            if (e.Context.Url.IsPathRelative)
            {
                return;
            }

            // FirstOfType picks from the site's host definitions by the Media type. A site without
            // one leaves the URL as generated.
            var defaultHostDefinition = (e.Context.Host.Site?.Hosts?.Cast<EPiServer.Web.HostDefinition>()).FirstOfType(type);

            if (defaultHostDefinition == null)
            {
                return;
            }

            var targetUrlContentLink = e.Context.ContentLink;

            if (ContentReference.IsNullOrEmpty(targetUrlContentLink))
            {
                return;
            }

            // The content is loaded to check whether it is media; non-media links are left alone.
            var _content = _contentRepository.Get<IContent>(targetUrlContentLink);

            if (_content is IContentMedia)
            {
                e.Context.Url.Host = defaultHostDefinition.Url.Host;
                e.Context.Url.Port = defaultHostDefinition.Url.Port;
                e.Context.Url.Scheme = defaultHostDefinition.Url.Scheme;
                // Marked non-cacheable so that the indexing-time host is not stored for reuse by
                // later URL generation.
                e.IsCacheable = false;
            }
        }
    }
}
