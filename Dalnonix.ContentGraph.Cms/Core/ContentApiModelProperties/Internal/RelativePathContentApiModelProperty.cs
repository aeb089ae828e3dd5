/*
 * Supplies the "RelativePath" value: the path of the model's URL with trailing slashes removed,
 * keeping "/" for the root. A missing URL or null Properties gives an empty string.
 */
using System;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ServiceLocation;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal
{
	[ServiceConfiguration(typeof(IContentApiModelProperty))]
	public class RelativePathContentApiModelProperty : IContentApiModelProperty
	{
		public string Name => "RelativePath";

		public object GetValue(ContentApiModel contentApiModel)
		{
			if (string.IsNullOrEmpty(contentApiModel?.Url) || contentApiModel?.Properties == null)
			{
				return String.Empty;
			}

			var url = new EPiServer.Url(contentApiModel.Url);
			if (url.Path == "/")
			{
				return url.Path;
			}

			return url.Path.TrimEnd('/');
		}
	}
}
