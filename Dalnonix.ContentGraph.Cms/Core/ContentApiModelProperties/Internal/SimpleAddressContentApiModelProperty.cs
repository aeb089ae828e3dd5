/*
 * Supplies the "SimpleAddress" value: the ExternalURL of the page found through the model's id,
 * work id and provider name.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ServiceLocation;

using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal
{
	[ServiceConfiguration(typeof(IContentApiModelProperty))]
	public class SimpleAddressContentApiModelProperty : IContentApiModelProperty
	{
		private readonly IContentLoader _contentLoader;

		public SimpleAddressContentApiModelProperty(IContentLoader contentLoader)
		{
			_contentLoader = contentLoader;
		}

		public string Name => "SimpleAddress";

		public object GetValue(ContentApiModel contentApiModel)
		{
			// An id of null or 0 gives an empty string, and so does content that cannot be loaded
			// as PageData; neither case is logged.
			if (contentApiModel?.ContentLink?.Id is null or 0)
			{
				return string.Empty;
			}

			// A missing work id becomes 0.
			var contentReference = ContentReferenceUtils.Create(contentApiModel.ContentLink.Id.Value,
				contentApiModel.ContentLink.WorkId ?? 0,
				contentApiModel.ContentLink.ProviderName);

			if (_contentLoader.TryGet(contentReference, out PageData page))
			{
				return page.ExternalURL;
			}

			return string.Empty;
		}
	}
}
