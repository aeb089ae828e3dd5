/*
 * Wraps a content reference property so that its expanded value depends on the caller: Content
 * Delivery API requests get the base expansion, and other requests get either no expansion when
 * the configured default expand level is zero or the shared reference expander, given this model,
 * its context, the referenced value and the language.
 */
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using System.Globalization;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    public class ContentGraphContentReferencePropertyModel :
        ContentReferencePropertyModel,
        IExcludeFromModelTypeRegistration
    {
        private readonly IContentModelReferenceExpander _contentModelReferenceExpander;
        private readonly IRequestEvaluator _requestEvaluator;
        private readonly IOptions<QueryOptions> _queryOptions;

        public ContentGraphContentReferencePropertyModel(
            PropertyContentReference propertyContentReference
            , ConverterContext converterContext
            , IContentModelReferenceExpander contentModelReferenceExpander
            , IRequestEvaluator requestEvaluator
            , IOptions<QueryOptions> queryOptions
        )
         : base(propertyContentReference, converterContext)
        {
            _contentModelReferenceExpander = contentModelReferenceExpander;
            _requestEvaluator = requestEvaluator;
            _queryOptions = queryOptions;
        }

        /// <summary>
        /// The API check comes first, so a zero expand level suppresses expansion only for requests
        /// that are not Content Delivery API requests.
        /// </summary>
        protected override ContentApiModel ExtractExpandedValue(CultureInfo language)
        {
            if (_requestEvaluator.IsContentDeliveryApiRequest())
            {
                return base.ExtractExpandedValue(language);
            }

            // Zero returns null, so the property carries only its reference and no embedded
            // content.
            if(_queryOptions.Value.ExpandLevel.Default == 0)
            {
                return null;
            }

            return _contentModelReferenceExpander.Expand(this, ConverterContext, Value, language);
        }
    }
}
