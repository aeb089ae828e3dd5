using System;
using System.Globalization;
using System.Web;
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.Framework;
using EPiServer.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Dalnonix.ContentGraph.Cms.NetCore.Preview;

/// <summary>
/// Factory for creating preview url handler context instances.
/// </summary>
internal sealed class PreviewUrlHandlerContextFactory
{
	private readonly IContentVersionRepository _contentVersionRepository;

	/// <summary>
	/// PreviewUrlHandlerContextFactory constructor
	/// </summary>
	/// <param name="contentVersionRepository"></param>
	public PreviewUrlHandlerContextFactory(IContentVersionRepository contentVersionRepository)
	{
		_contentVersionRepository = contentVersionRepository;
	}

	/// <summary>
	/// Create a context from a content urls generated event arguments.
	/// </summary>
	/// <param name="args">A generated url event argument.</param>
	internal PreviewUrlHandlerContext Create(UrlGeneratorEventArgs args)
	{
		// Only edit and preview modes get a context; a null return makes the handler leave the URL
		// alone.
		if (!args.Context.ContextMode.EditOrPreview())
		{
			return null;
		}

		var contentReference = args.Context.ContentLink;
		if (ContentReference.IsNullOrEmpty(contentReference) == true)
		{
			return null;
		}

		// A reference without a version is swapped for the common draft in that language, so
		// previews show the draft rather than the published version.
		if (contentReference.WorkID == 0 && args.Context.Language != null)
		{
			var commonDraft = _contentVersionRepository.LoadCommonDraft(args.Context.ContentLink, args.Context.Language.Name);
			if (commonDraft != null)
			{
				contentReference = commonDraft.ContentLink;
			}
		}

		return new PreviewUrlHandlerContext(
			contentReference,
			args.Context.Language ?? CultureInfo.InvariantCulture,
			args.Context.ContextMode,
			args.Context.Url.Uri);
	}
}
