using System;
using System.Globalization;
using EPiServer.Core;
using EPiServer.Web;

namespace Dalnonix.ContentGraph.Cms.NetCore.Preview;

/// <summary>
/// A context for modifying generated urls before output to the client.
/// </summary>
public sealed class PreviewUrlHandlerContext
{
	/// <summary>
	/// PreviewUrlHandlerContext constructor
	/// </summary>
	/// <param name="contentReference"></param>
	/// <param name="language"></param>
	/// <param name="contextMode"></param>
	/// <param name="url"></param>
	public PreviewUrlHandlerContext(
		ContentReference contentReference,
		CultureInfo language,
		ContextMode contextMode,
		Uri url)
	{
		ContentReference = contentReference;
		Language = language;
		ContextMode = contextMode;
		Url = url;
	}

	/// <summary>
	/// Gets the content reference for the url to be formatted.
	/// </summary>
	public ContentReference ContentReference { get; private set; }

	/// <summary>
	/// Gets the target language for the url to be formatted.
	/// </summary>
	public CultureInfo Language { get; private set; }

	/// <summary>
	/// Gets the mode of operation while formatting this url.
	/// </summary>
	public ContextMode ContextMode { get; private set; }

	/// <summary>
	/// Gets the url, automatically formatted for output.
	/// </summary>
	public Uri Url { get; private set; }

	/// <summary>
	/// Gets the result.
	/// </summary>
	public PreviewUrlHandlerResult Result { get; private set; } = PreviewUrlHandlerResult.NoResult();

	/// <summary>
	/// Update the url with another value.
	/// </summary>
	/// <param name="url">A url to replace the generated value.</param>
	public void UpdateUrl(Uri url)
	{
		Result = PreviewUrlHandlerResult.Update(url);
	}

	/// <summary>
	/// Skip any further calls to url generation.
	/// </summary>
	public void Skip()
	{
		Result = PreviewUrlHandlerResult.Skip();
	}
}
