/*
 * Adds a "SiteId" value to Content API models: it rebuilds a ContentReference from the model's
 * link, asks the site definition resolver which site owns it, and returns that site's Id as text.
 * An empty string comes back when there is no usable link, no site is found, or the lookup throws.
 */
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.ContentApiModelProperties;

[ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Transient)]
public class SiteIdContentApiModelProperties : IContentApiModelProperty
{
    /// <summary>
    /// Static, so one logger is shared by all transient instances; it logs under the
    /// ContentSerializer type.
    /// </summary>
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentSerializer));
    private readonly ILoggingSender _loggingSender;
    private readonly ISiteDefinitionResolver _siteDefinitionResolver;

    public SiteIdContentApiModelProperties(ISiteDefinitionResolver siteDefinitionResolver, ILoggingSender loggingSender)
    {
        _siteDefinitionResolver = siteDefinitionResolver;
        _loggingSender = loggingSender;
    }

    public string Name => "SiteId";

    public object GetValue(ContentApiModel contentApiModel)
    {
        ContentReference cr;

        // An id of 0 is handled the same as a missing link.
        if (contentApiModel?.ContentLink?.Id == null || contentApiModel?.ContentLink?.Id == 0)
        {
            return string.Empty;
        }

        cr = new ContentReference(contentApiModel?.ContentLink?.Id ?? 0, contentApiModel?.ContentLink?.WorkId ?? 0,
            contentApiModel?.ContentLink?.ProviderName);

        try
        {
            return _siteDefinitionResolver.GetByContent(cr, false)?.Id.ToString() ?? string.Empty;
        }
        catch (System.Exception ex)
        {
            // The error is written to the local log and sent through the logging sender, then
            // swallowed, so the exception never reaches the caller.
            var errorMsg = $"Failed to get SiteId for content {contentApiModel?.Name}";
            _logger?.Error(errorMsg, ex);
            _loggingSender?.Send(LoggingType.Error, errorMsg, ex.StackTrace, LoggingLevel.Minimum);
            return string.Empty;
        }
    }
}
