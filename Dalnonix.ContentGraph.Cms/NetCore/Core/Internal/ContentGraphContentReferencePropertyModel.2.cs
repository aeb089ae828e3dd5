/*
 * Expands a content-reference property into a full content model in one of two ways: Content
 * Delivery API requests get the base class expansion, and all other requests go through an
 * injected IContentModelReferenceExpander. The two-argument constructor resolves both
 * collaborators from the service locator and chains to the four-argument one.
 */
using System.Globalization;
using EPiServer.Core;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Serialization.Models;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    public class ContentGraphContentReferencePropertyModel : ContentReferencePropertyModel, IExcludeFromModelTypeRegistration
    {
        private readonly IContentModelReferenceExpander _contentModelReferenceExpander;
        private readonly IRequestEvaluator _requestEvaluator;

        /// <summary>
        /// Dependencies come from ServiceLocator.Current at construction time, so the locator must
        /// be ready before this overload runs.
        /// </summary>
        public ContentGraphContentReferencePropertyModel(PropertyContentReference propertyContentReference, ConverterContext converterContext)
            : this(propertyContentReference, converterContext, EPiServer.ServiceLocation.ServiceProviderExtensions.GetInstance<IContentModelReferenceExpander>(EPiServer.ServiceLocation.ServiceLocator.Current), EPiServer.ServiceLocation.ServiceProviderExtensions.GetInstance<IRequestEvaluator>(EPiServer.ServiceLocation.ServiceLocator.Current))
        {
        }

        /// <summary>
        /// Neither dependency is null-checked here; a null one fails only later, in
        /// ExtractExpandedValue.
        /// </summary>
        public ContentGraphContentReferencePropertyModel(PropertyContentReference propertyContentReference, ConverterContext converterContext, IContentModelReferenceExpander contentModelReferenceExpander, IRequestEvaluator requestEvaluator)
            : base(propertyContentReference, converterContext)
        {
            _contentModelReferenceExpander = contentModelReferenceExpander;
            _requestEvaluator = requestEvaluator;
        }

        protected override ContentApiModel ExtractExpandedValue(CultureInfo language)
        {
            // Checked on every call, so the same instance can expand differently depending on the
            // current request.
            if (_requestEvaluator.IsContentDeliveryApiRequest())
            {
                return base.ExtractExpandedValue(language);
            }

            // Hands the expander the base class's converter context, the referenced value and the
            // requested language.
            return _contentModelReferenceExpander.Expand(ConverterContext, Value, language);
        }
    }
}
