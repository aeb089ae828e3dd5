/*
 * Expands a referenced page into a full model only when the request is not a content delivery API
 * request and the default expand level is non-zero. Delivery API requests keep the base expansion,
 * and a default level of zero stops expansion entirely.
 */
using System.Globalization;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.ContentDelivery.Internal.Core.Internal
{
    public class ContentGraphPageReferencePropertyModel : PageReferencePropertyModel, IExcludeFromModelTypeRegistration //This model is only needed to override the ExtractExpandedValue method
    {
        private readonly IContentModelReferenceExpander _contentModelReferenceExpander;
        private readonly IRequestEvaluator _requestEvaluator;
        private readonly IOptions<QueryOptions> _queryOptions;

        public ContentGraphPageReferencePropertyModel(PropertyPageReference propertyPageReference, ConverterContext converterContext, IContentModelReferenceExpander contentModelReferenceExpander, IRequestEvaluator requestEvaluator, IOptions<QueryOptions> queryOptions) : base(propertyPageReference, converterContext)
        {
            _contentModelReferenceExpander = contentModelReferenceExpander;
            _requestEvaluator = requestEvaluator;
            _queryOptions = queryOptions;
        }
        
        /// <summary>
        /// Chooses among the base expansion, no expansion, or the reference expander, in that order
        /// of checks.
        /// </summary>
        protected override ContentApiModel ExtractExpandedValue(CultureInfo language)
        {
            if (_requestEvaluator.IsContentDeliveryApiRequest())
            {
                return base.ExtractExpandedValue(language);
            }

            // A zero default level means no page references are expanded outside delivery API
            // requests, whatever the converter context depth.
            if (_queryOptions.Value.ExpandLevel.Default is 0)
            {
                return null;
            }
            
            // The expander receives this model, its converter context, the referenced value and
            // the requested language.
            return _contentModelReferenceExpander.Expand(this, ConverterContext, Value, language);
        }
    }
}
