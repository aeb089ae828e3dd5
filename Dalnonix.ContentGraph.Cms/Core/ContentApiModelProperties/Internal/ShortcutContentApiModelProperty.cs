/*
 * Supplies the "Shortcut" value, which is the link held in a content's PageShortcutType property,
 * returned as a string. GetValue rebuilds a content reference from the model's id, work id and
 * provider, then loads the content and reads that property. Content that cannot be loaded is
 * logged as a warning by GUID. Every other miss, including an id of null or 0, yields an empty
 * string.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Logging;
using EPiServer.ServiceLocation;

using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal
{
	[ServiceConfiguration(typeof(IContentApiModelProperty))]
	public class ShortcutContentApiModelProperty : IContentApiModelProperty
	{
		private const string ShortcutKey = "Shortcut";
		private static readonly ILogger _logger =
			LogManager.GetLogger(typeof(ShortcutContentApiModelProperty));

		private readonly IContentLoader _contentLoader;


		public ShortcutContentApiModelProperty(IContentLoader contentLoader)
		{
			_contentLoader = contentLoader;
		}

		public string Name => ShortcutKey;

		public object GetValue(ContentApiModel contentApiModel)
		{
			if (contentApiModel?.ContentLink?.Id is null or 0)
			{
				return string.Empty;
			}

			var contentReference = ContentReferenceUtils.Create(contentApiModel.ContentLink.Id.Value,
				contentApiModel.ContentLink.WorkId ?? 0,
				contentApiModel.ContentLink.ProviderName);

			if (_contentLoader.TryGet(contentReference, out IContent shortcutContent))
			{
				// Link is read only from content data with a non-null property collection holding
				// a link-typed PageShortcutType entry.
				if (shortcutContent is IContentData {
						        Property: { } property
				        } &&
				        property.Contains("PageShortcutType") &&
				        property["PageShortcutType"] is EPiServer.SpecializedProperties.PropertyLinkType link)
				{
					return link.Link.ToString();
				}
			}
			else
			{
				var message = $"Content with guid : {contentApiModel.ContentLink.GuidValue.GetValueOrDefault()} was not found.";
				_logger.Warning(message);
			}

			return string.Empty;
		}
	}
}
