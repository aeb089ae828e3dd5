/*
 * Lets the configured GeneratingPreviewUrl callback rewrite URLs the CMS generates in edit or
 * preview mode, or leave them alone. Initialize resolves the URL generator events, the options and
 * the context factory, then subscribes Handle to GeneratedUrl; Uninitialize removes that
 * subscription. For each URL, the factory builds a PreviewUrlHandlerContext and the callback may
 * call UpdateUrl or Skip on it. The handler writes back only an updated URL.
 */
using System.Globalization;
using EPiServer;
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;

namespace Dalnonix.ContentGraph.Cms.NetCore.Preview;

[InitializableModule]
internal sealed class PreviewUrlHandler : IInitializableModule
{
    private IContentUrlGeneratorEvents _contentUrlGeneratorEvents;
    private PreviewUrlHandlerContextFactory _previewUrlHandlerContextFactory;
    private QueryOptions _options;

    public void Initialize(InitializationEngine context)
    {
        _contentUrlGeneratorEvents = context.Locate.Advanced.GetInstance<IContentUrlGeneratorEvents>();
        _options = context.Locate.Advanced.GetInstance<IOptions<QueryOptions>>().Value;
        _previewUrlHandlerContextFactory = context.Locate.Advanced.GetInstance<PreviewUrlHandlerContextFactory>();

        _contentUrlGeneratorEvents.GeneratedUrl += Handle;
    }

    public void Uninitialize(InitializationEngine context)
    {
        _contentUrlGeneratorEvents.GeneratedUrl -= Handle;
    }

    private void Handle(object sender, UrlGeneratorEventArgs e)
    {
        PreviewUrlHandlerContext context = _previewUrlHandlerContextFactory.Create(e);

        if (context == null)
        {
            return;
        }

        // The async callback is waited on synchronously, so URL generation blocks until it
        // finishes.
        _options.Events.GeneratingPreviewUrl(context)
                .GetAwaiter()
                .GetResult();

        // Skip and no result both leave the generated URL unchanged.
        if (context.Result.Skipped)
        {
            return;
        }

        if (context.Result.Updated)
        {
            // this is a generated preview url, so URL should be rebuilt with provided information
            e.Context.Url = new UrlBuilder(context.Result.Url);
            // Marked not cacheable so the rewritten URL is not stored and reused by the URL
            // generator's cache.
            e.IsCacheable = false;
        }
    }
}

public sealed class PreviewUrlHandlerContext
{
    public PreviewUrlHandlerContext(ContentReference contentReference, CultureInfo language, ContextMode contextMode, Uri url)
    {
        ContentReference = contentReference;
        Language = language;
        ContextMode = contextMode;
        Url = url;
    }

    public ContentReference ContentReference { get; private set; }
    public CultureInfo Language { get; private set; }
    public ContextMode ContextMode { get; private set; }
    public Uri Url { get; private set; }

    /// <summary>
    /// Starts as the shared no-result instance; UpdateUrl and Skip replace it, so the last call
    /// wins, e.g. Skip then UpdateUrl ends with Updated.
    /// </summary>
    public PreviewUrlHandlerResult Result { get; private set; } = PreviewUrlHandlerResult.NoResult();

    public void UpdateUrl(Uri url)
    {
        Result = PreviewUrlHandlerResult.Update(url);
    }


    public void Skip()
    {
        Result = PreviewUrlHandlerResult.Skip();
    }
}
