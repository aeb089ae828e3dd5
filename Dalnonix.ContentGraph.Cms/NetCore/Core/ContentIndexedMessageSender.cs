/*
 * Notifies one CMS editor through a push message that a content item has been indexed, and sends
 * its edit URL and a preview URL. The recipient is the principal of the current graph
 * synchronization context, so nothing is sent when there is no such context or principal. While
 * the message is built and sent, that principal replaces the ambient one, so the site, content and
 * URL lookups run as that user. The previous principal is restored in a finally block, and any
 * failure is logged as a warning instead of being thrown.
 */
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Cms.Shell.UI.Internal;
using EPiServer.Core;
using EPiServer.Editor;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell.UI.Messaging.Internal;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization;
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core;

internal sealed class ContentIndexedMessageSender : IContentIndexedMessageSender
{
    private readonly PushMessenger _pushMessenger;
    private readonly EditUrlResolver _editUrlResolver;
    private readonly ISiteDefinitionResolver _siteDefinitionResolver;
    private readonly IUrlResolver _urlResolver;
    private readonly IContentLoader _contentLoader;
    private readonly ITemplateResolver _templateResolver;
    private readonly ServiceAccessor<ExternalApplicationOptions> _externalApplicationOptionsAccessor;
    private readonly IOptions<UIOptions> _uiOptions;
    private readonly IGraphSynchronizationContextAccessor _synchronizationContextAccessor;
    private readonly IPrincipalAccessor _principalAccessor;
    private readonly ILogger<ContentIndexedMessageSender> _logger;

    public ContentIndexedMessageSender(PushMessenger pushMessenger,
        EditUrlResolver editUrlResolver,
        ISiteDefinitionResolver siteDefinitionResolver,
        IUrlResolver urlResolver,
        IContentLoader contentLoader,
        ITemplateResolver templateResolver,
        ServiceAccessor<ExternalApplicationOptions> externalApplicationOptionsAccessor,
        IOptions<UIOptions> uiOptions,
        IGraphSynchronizationContextAccessor synchronizationContextAccessor,
        IPrincipalAccessor principalAccessor,
        ILogger<ContentIndexedMessageSender> logger)
    {
        _pushMessenger = pushMessenger;
        _editUrlResolver = editUrlResolver;
        _siteDefinitionResolver = siteDefinitionResolver;
        _urlResolver = urlResolver;
        _contentLoader = contentLoader;
        _templateResolver = templateResolver;
        _externalApplicationOptionsAccessor = externalApplicationOptionsAccessor;
        _uiOptions = uiOptions;
        _synchronizationContextAccessor = synchronizationContextAccessor;
            _principalAccessor = principalAccessor;
            _logger = logger;
    }

    public async Task SendRefreshPreviewMessage(ContentReference contentReference)
    {
        // Without a synchronization context or a principal there is no one to notify, so the
        // method returns before touching the ambient principal.
        var principal = _synchronizationContextAccessor.Context?.Principal;
        if (principal == null)
        {
            return;
        }

        // This is captured before the swap so that the finally block can put back the caller's
        // identity whether the send succeeds or throws.
        var currentPrincipal = _principalAccessor.Principal;

        try
        {
            _principalAccessor.Principal = principal;

            var siteDefinition = _siteDefinitionResolver.GetByContent(contentReference, true);
            // The relative edit path is turned into a full URL on the site that owns the content.
            var editUrl = _editUrlResolver.GetFullUrlToPath(siteDefinition, PageEditing.GetEditUrl(contentReference));

            var content = _contentLoader.Get<IContent>(contentReference);
            var previewUrl = GetPreviewUrl(content, siteDefinition);

            // The message is addressed only to the name of the synchronization principal, on the
            // content-indexed topic.
            var message = new PushMessage(
                "/episerver/cms/content/indexed",
                new ContentIndexedMessage(contentReference, editUrl, previewUrl),
                new[] { principal.Identity?.Name! });

            await _pushMessenger.SendAsync(message);
        }
        catch (Exception ex)
        {
            // A failure to load the content, resolve URLs or push the message is logged and
            // swallowed here, so it does not propagate to the caller.
            _logger.LogWarning(ex, "Failed to send refresh preview message for content {ContentLink}", contentReference);
        }
        finally
        {
            _principalAccessor.Principal = currentPrincipal;
        }
    }

    /// <summary>
    /// Builds the preview URL using the UI preview-token setting. Unless the external application
    /// is optimized for delivery, a relative result is made into a full URL on the content's site.
    /// An already absolute URL is returned unchanged.
    /// </summary>
    private string GetPreviewUrl(IContent content, SiteDefinition siteDefinition)
    {
        var previewUrl = content.PreviewUrl(_urlResolver, _templateResolver, _uiOptions.Value.UsePreviewTokens);

        var options = _externalApplicationOptionsAccessor.Invoke();
        // RelativeOrAbsolute accepts both forms, and a string that cannot be parsed is returned as
        // it was produced.
        if (!options.OptimizeForDelivery && Uri.TryCreate(previewUrl, UriKind.RelativeOrAbsolute, out var uri) && uri.IsAbsoluteUri == false)
        {
            previewUrl = _editUrlResolver.GetFullUrlToPath(siteDefinition, uri.ToString());
        }
        return previewUrl;
    }

    /// <summary>
    /// This is the payload of the push message, and Properties is always empty.
    /// </summary>
    private sealed class ContentIndexedMessage(ContentReference contentLink, string editUrl, string previewUrl)
    {
        public ContentReference ContentLink { get; init; } = contentLink;
        public string EditUrl { get; init; } = editUrl;
        public string PreviewUrl { get; init; } = previewUrl;

        public IEnumerable<object> Properties { get; } = Array.Empty<object>();
    }
}
