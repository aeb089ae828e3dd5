/*
 * Adds a SiteId field to each serialized content item: the Id of the site definition that the
 * item's content reference resolves to, as a string. Items without a content id, items with no
 * resolved site, and lookups that throw all get an empty string.
 */
using System;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.ContentApiModelProperties
{
    [ServiceConfiguration(typeof(IContentApiModelProperty))]
    public class SiteIdContentApiModelProperties : IContentApiModelProperty
    {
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
            if (contentApiModel?.ContentLink?.Id is null or 0)
            {
                return string.Empty;
            }

            // Rebuilds a reference from the model's id, work id and provider name. By this point
            // the id is known to be non-zero.
            var contentReference = ContentReferenceUtils.Create(contentApiModel?.ContentLink?.Id ?? 0, contentApiModel?.ContentLink?.WorkId ?? 0, contentApiModel?.ContentLink?.ProviderName);
            try
            {
                return _siteDefinitionResolver.GetByContent(contentReference, false)?.Id.ToString() ?? string.Empty;
            }
            catch (Exception e)
            {
                // A failed lookup is written to the local log and to the logging sender, and the
                // exception is swallowed so the item is still serialized with an empty SiteId.
                var message = $"Failed to get SiteId for content {contentApiModel?.Name}";
                _logger?.Error(message, e);
                _loggingSender?.Send(Dalnonix.Query.Base.LoggingType.Exception, message, e.StackTrace, Dalnonix.Query.Base.LoggingLevel.Error);
                return string.Empty;
            }
        }
    }
}
