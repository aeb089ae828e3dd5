/*
 * Converts CMS content into Content Delivery API models for the content graph, building on the
 * default converter. ExtractCustomProperties walks the non-metadata properties and converts each
 * one with its resolved property converter, after the form remover has had a pass at it. When
 * given a ContentGraphConverterContext, it also tracks how deeply the conversion has nested.
 * CreateDefaultModel looks for another registered converter; when that converter's type is named
 * CommerceContentConverter, it builds the base model from that converter's output instead of the
 * default one. The provider list used for that lookup is resolved from the service provider once
 * and then cached on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Internal;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.ContentDelivery.Internal
{
    internal class ContentGraphContentConverter : EPiServer.ContentApi.Core.Serialization.Internal.DefaultContentConverter
    {
        private readonly IPropertyConverterResolver _propertyConverterResolver;
        private readonly IServiceProvider _serviceProvider;
        private readonly XHtmlStringFormRemover _xhtmlStringFormRemover;
        /// <summary>
        /// Backing cache for _propertyConverterProviders; it stays null until that property is
        /// first read.
        /// </summary>
        private IEnumerable<IContentConverterProvider> _contentConverterProviders;

        protected ContentGraphContentConverter()
        {
        }

        public ContentGraphContentConverter(
            IContentTypeRepository contentTypeRepository,
            ReflectionService reflectionService,
            IContentModelReferenceConverter contentModelService,
            IContentVersionRepository contentVersionRepository,
            ContentLoaderService contentLoaderService,
            UrlResolverService urlResolverService,
            IPropertyConverterResolver propertyConverterResolver,
            ContentTypeResolver contentTypeResolver,
            XHtmlStringFormRemover xhtmlStringFormRemover,
            IServiceProvider serviceProvider)
            : base(
                  contentTypeRepository,
                  reflectionService,
                  contentModelService,
                  contentVersionRepository,
                  contentLoaderService,
                  urlResolverService,
                  propertyConverterResolver,
                  contentTypeResolver)
        {
            _propertyConverterResolver = propertyConverterResolver;
            _serviceProvider = serviceProvider;
            _xhtmlStringFormRemover = xhtmlStringFormRemover;
        }

        protected override IDictionary<string, object> ExtractCustomProperties(IContent content, ConverterContext contentMappingContext)
        {
            var propertyList = new Dictionary<string, object>();
            var contentType = GetContentTypeById(content.ContentTypeID);

            // Metadata properties are never emitted. Other properties are dropped when the base
            // rules say to ignore them or when no converter handles their type.
            foreach (var propertyData in content.Property.Where(x => !x.IsMetaData))
            {
                if (content != null && ShouldPropertyBeIgnored(contentType, propertyData, contentMappingContext))
                {
                    continue;
                }

                var converter = _propertyConverterResolver.Resolve(propertyData);
                if (converter == null)
                {
                    continue;
                }

                IPropertyModel propertyModel;
                if (contentMappingContext is ContentGraphConverterContext context)
                {
                    // Only clones of the outer context are incremented, never the outer context
                    // itself. So at the top level this test holds for every property in turn, and
                    // the limit is set again for each one: 3 nested levels for a content area, 1
                    // for anything else. Example: a top-level content area sets AllowedDeepLevels
                    // to 3 and is converted with a clone at CurrentDeepLevels 1.
                    if (context.CurrentDeepLevels == 0)
                    {
                        context.AllowedDeepLevels = propertyData is PropertyContentArea ? 3 : 1;
                    }
                    // Each property is converted with its own clone, so the depth increment does
                    // not carry over to sibling properties.
                    var newContext = context.Clone();
                    newContext.CurrentDeepLevels += 1;
                    propertyModel = ConvertProperty(propertyData, newContext);
                }
                else
                {
                    propertyModel = ConvertProperty(propertyData, contentMappingContext);
                }
                AddToPropertyMap(propertyList, propertyData.Name, propertyModel);
            }

            return propertyList;
        }

        /// <summary>
        /// Only content whose other converter is the commerce converter takes the custom path. All
        /// other content, and a null result from that converter, falls back to the base model.
        /// </summary>
        protected override ContentApiModel CreateDefaultModel(IContent content)
        {
            var secondConverter = GetSecondConverter(content);
            if (!IsCommerceConverter(secondConverter))
            {
                return base.CreateDefaultModel(content);
            }

            // A bare context is used here, with default options and no content link, locale, site
            // URL or expand list. Only the identity fields of the result are read afterwards.
            var context = new ConverterContext(
                contentLink: null,
                locale: null,
                options: new ContentApiOptions(),
                contextMode: EPiServer.Web.ContextMode.Default,
                siteUrl: null,
                expand: null,
                filter: false
            );
            var model = secondConverter?.Convert(content, context);
            if (model == null)
            {
                return base.CreateDefaultModel(content);
            }

            // Only ContentLink, Name and ParentLink are carried over; every other model field
            // stays at its default.
            return new ContentApiModel
            {
                ContentLink = model.ContentLink,
                Name = model.Name,
                ParentLink = model.ParentLink
            };
        }

        private IEnumerable<IContentConverterProvider> _propertyConverterProviders
        {
            get
            {
                if (_contentConverterProviders == null)
                {
                    // Providers are ordered by SortOrder descending, so the highest value gets the
                    // first chance to resolve a converter.
                    _contentConverterProviders = _serviceProvider
                        .GetServices<IContentConverterProvider>()
                        .OrderByDescending(p => p.SortOrder)
                        .ToList<IContentConverterProvider>();
                }
                return _contentConverterProviders;
            }
        }

        private IContentConverter GetSecondConverter(IContent content)
        {
            // The first provider that returns a non-null converter wins, provided that converter
            // is not this type or a subclass of it. This keeps the lookup from returning this
            // converter itself.
            return _propertyConverterProviders
                .Select(provider => provider.Resolve(content))
                .FirstOrDefault(converter => converter != null && converter is not ContentGraphContentConverter);
        }

        private static bool IsCommerceConverter(IContentConverter converter)
        {
            // The match is on the simple runtime type name only, so a type with that name in any
            // namespace qualifies.
            return converter != null && converter.GetType().Name == "CommerceContentConverter";
        }

        private IPropertyModel ConvertProperty(PropertyData propertyData, ConverterContext contentMappingContext)
        {
            // If conversion throws, it runs once more with the same arguments. An exception from
            // the second run propagates to the caller.
            try
            {
                return ConvertPropertyInternal(propertyData, contentMappingContext);
            }
            catch (Exception)
            {
                return ConvertPropertyInternal(propertyData, contentMappingContext);
            }
        }

        private IPropertyModel ConvertPropertyInternal(PropertyData propertyData, ConverterContext contentMappingContext)
        {
            // Yields a null model when no converter handles the property.
            var converter = _propertyConverterResolver.Resolve(propertyData);
            if (converter == null)
            {
                return null;
            }
            // The property passes through the form remover before conversion, and the converter
            // receives whatever that call returns rather than the original property.
            propertyData = _xhtmlStringFormRemover.HandleFormInXhtmlStringIssue(propertyData, contentMappingContext);
            return converter.Convert(propertyData, contentMappingContext);
        }
    }
}
