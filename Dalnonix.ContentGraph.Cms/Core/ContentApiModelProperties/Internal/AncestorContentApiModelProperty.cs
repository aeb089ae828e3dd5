/*
 * Supplies the "Ancestors" value as a list of GUID strings, from the content's nearest parent up
 * toward the root. GetValue loads the content by GUID and passes its parent link to AddAncestors,
 * which climbs one level per loader call. A missing GUID, unknown content, no parent or null
 * Properties all yield an empty list.
 */
using System;
using System.Collections.Generic;

using EPiServer;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal
{
	[ServiceConfiguration(typeof(IContentApiModelProperty))]
	public class AncestorContentApiModelProperty : IContentApiModelProperty
	{
		private readonly IContentLoader _contentLoader;

		public AncestorContentApiModelProperty(IContentLoader contentLoader)
		{
			_contentLoader = contentLoader;
		}

		public string Name => "Ancestors";

		public object GetValue(ContentApiModel contentApiModel)
		{
			var ancestors = new List<string>();

			var contentGuid = contentApiModel.ContentLink?.GuidValue;
			if (!contentGuid.HasValue)
			{
				return ancestors;
			}

			IContent fetchedContent;
			try
			{
				fetchedContent = _contentLoader.Get<IContent>(contentGuid.Value);
			}
			catch (ContentNotFoundException)
			{
				return ancestors;
			}

			var parentLink = fetchedContent.ParentLink;
			if (ContentReference.IsNullOrEmpty(parentLink) || contentApiModel?.Properties == null)
			{
				return ancestors;
			}

			AddAncestors(parentLink, ancestors);

			return ancestors;
		}

		private void AddAncestors(ContentReference contentReference, List<string> ancestors)
		{
			var fetchedContent = _contentLoader.Get<IContent>(contentReference);
			// Stopping on a GUID already collected ends the walk if parent links ever loop,
			// instead of recursing forever.
			if (ancestors.Contains(fetchedContent.ContentGuid.ToString()))
			{
				return;
			}

			ancestors.Add(fetchedContent.ContentGuid.ToString());

			// Caps the chain at 20 entries, so content 25 levels deep gets only its 20 nearest
			// ancestors.
			if (ancestors.Count >= 20 || ContentReference.IsNullOrEmpty(fetchedContent.ParentLink))
			{
				return;
			}

			AddAncestors(fetchedContent.ParentLink, ancestors);
		}
	}
}
