/*
 * Reads the shortcut link of the model's content. It rebuilds a ContentReference from the model's
 * Id, WorkId and provider, loads the item with TryGet, and returns the string form of the Link in
 * its PageShortcutType property when that property is a PropertyLinkType. Every other case returns
 * an empty string, and an item that can't be loaded also logs a warning.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal;

[ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Transient)]
public class ShortcutContentApiModelProperty : IContentApiModelProperty
{
    private const string ShortcutKey = "Shortcut";

    private static readonly ILogger _logger = LogManager.GetLogger(typeof(ShortcutContentApiModelProperty));
    private readonly IContentLoader _contentLoader;

    public ShortcutContentApiModelProperty()
        : this(ServiceLocator.Current.GetInstance<IContentLoader>())
    {
    }

    public ShortcutContentApiModelProperty(IContentLoader contentLoader)
    {
        _contentLoader = contentLoader;
    }

    public string Name => ShortcutKey;

    public object GetValue(ContentApiModel contentApiModel)
    {
        // Covers both a missing link or Id and an Id of 0, neither of which can be loaded.
        if (contentApiModel?.ContentLink?.Id is null or 0)
        {
            return string.Empty;
        }

        // A missing WorkId becomes 0.
        var contentReference = new ContentReference(contentApiModel.ContentLink.Id.Value, contentApiModel.ContentLink.WorkId.GetValueOrDefault(), contentApiModel.ContentLink.ProviderName);

        if (_contentLoader.TryGet<IContent>(contentReference, out var content))
        {
            if (content?.Property?.Contains("PageShortcutType") == true && content.Property["PageShortcutType"] is PropertyLinkType shortcutType)
                return shortcutType.Link.ToString();

            return string.Empty;
        }

        var message = $"Content with guid : {contentApiModel.ContentLink.GuidValue.GetValueOrDefault()} was not found.";

        _logger.Warning(message);

        return string.Empty;
    }
}
