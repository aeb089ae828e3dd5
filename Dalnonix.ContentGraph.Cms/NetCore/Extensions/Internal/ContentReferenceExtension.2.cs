using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal
{
	/// <summary>
	/// Content reference extension the EPiServer.ContentApi IContent model.
	/// </summary>
	public static class ContentReferenceExtension
	{
		/// <summary>
		/// Converts a content model to a content item.
		/// </summary>
		/// <param name="contentModelReference">The content model to convert</param>
		/// <returns>The convert ContentReference</returns>
		public static ContentReference ToContentReference(this ContentModelReference contentModelReference)
		{
			// Id must have a value or Value throws; a missing WorkId becomes 0, which refers to no
			// specific version.
			return new ContentReference(contentModelReference.Id.Value, contentModelReference.WorkId.GetValueOrDefault(), contentModelReference.ProviderName);
		}
	}
}
