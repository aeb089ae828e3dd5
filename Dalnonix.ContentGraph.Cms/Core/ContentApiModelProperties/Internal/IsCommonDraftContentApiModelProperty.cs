/*
 * Supplies the "IsCommonDraft" value by loading the content version for the model's content link
 * and reporting that version's IsCommonDraft flag.
 */
using EPiServer.Core;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal
{
	[ServiceConfiguration(typeof(IContentApiModelProperty))]
	public class IsCommonDraftContentApiModelProperty : IContentApiModelProperty
	{
		private readonly IContentVersionRepository _contentVersionRepository;

		public IsCommonDraftContentApiModelProperty(
			IContentVersionRepository contentVersionRepository)
		{
			_contentVersionRepository = contentVersionRepository;
		}

		public string Name => "IsCommonDraft";

		public object GetValue(ContentApiModel contentApiModel)
		{
			if (contentApiModel?.ContentLink == null)
			{
				return false;
			}

			// A null version yields false, which is the same answer as a missing content link, so
			// the two cases look alike to callers.
			var version = _contentVersionRepository.Load(contentApiModel.ContentLink.ToContentReference());

			return version?.IsCommonDraft ?? false;
		}
	}
}
