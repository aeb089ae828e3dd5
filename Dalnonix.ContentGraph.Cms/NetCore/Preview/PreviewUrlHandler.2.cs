using EPiServer.Core.Routing;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;

namespace Dalnonix.ContentGraph.Cms.NetCore.Preview;

/// <summary>
/// Handles URL patching to ensure virtual roles won't break preview URLs.
/// </summary>
[InitializableModule]
internal sealed class PreviewUrlHandler : IInitializableModule
{
	private IContentUrlGeneratorEvents _contentUrlGeneratorEvents;
	private PreviewUrlHandlerContextFactory _previewUrlHandlerContextFactory;
	private QueryOptions _options;

	/// <inheritdoc />
	public void Initialize(InitializationEngine context)
	{
		_contentUrlGeneratorEvents = context.Locate.Advanced.GetInstance<IContentUrlGeneratorEvents>();
		_options = context.Locate.Advanced.GetInstance<IOptions<QueryOptions>>().Value;
		_previewUrlHandlerContextFactory = context.Locate.Advanced.GetInstance<PreviewUrlHandlerContextFactory>();
		// Handle runs for every generated URL; Uninitialize must detach the same delegate to stop
		// it.
		_contentUrlGeneratorEvents.GeneratedUrl += Handle;
	}

	/// <inheritdoc />
	public void Uninitialize(InitializationEngine context)
	{
		_contentUrlGeneratorEvents.GeneratedUrl -= Handle;
	}

	private void Handle(object sender, UrlGeneratorEventArgs e)
	{
		var context = _previewUrlHandlerContextFactory.Create(e);
		if (context == null)
		{
			return;
		}

		// The async event is waited on synchronously because the URL generator event is
		// synchronous.
		_options.Events.GeneratingPreviewUrl(context).GetAwaiter().GetResult();

		// this event handler will skip further generation event if any of the event handlers skip it.
		if (context.Result.Skipped)
		{
			return;
		}

		// this event handler will update the url
		if (context.Result.Updated)
		{
			e.Context.Url = new EPiServer.UrlBuilder(context.Result.Url);
			// A rewritten URL is not cached, so the replacement from site code is applied on every
			// generation.
			e.IsCacheable = false;
		}
	}
}
