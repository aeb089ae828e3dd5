/*
 * Turns each configured site definition into a JSON document keyed by a GUID. CreateSiteDefinition
 * builds one converter context, lists the sites and records each one as referenced in the current
 * Content API tracking context. For each site it converts the definition, wraps the result in
 * ContentGraphSiteDefinitionModel and copies that model's public properties into a dictionary,
 * renaming base fields that need exact matching. It then serializes the dictionary with the
 * content serializer's settings. Any exception throws away every site built so far, and the method
 * logs it and returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Tracking;
using EPiServer.Core;
using EPiServer.Data.Entity;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Models;

namespace Dalnonix.ContentGraph.Cms.Core
{
    [ServiceConfiguration(typeof(ISiteDefinitionSerializer), Lifecycle = ServiceInstanceScope.Singleton)]
    public class SiteDefinitionSerializer : ISiteDefinitionSerializer
    {
        private readonly ISiteDefinitionRepository _siteDefinitionRepository;
        private readonly ContentApiOptions _options;
        private readonly ISiteDefinitionConverter _siteDefinitionConverter;
        private readonly IContentApiTrackingContextAccessor _contentApiTrackingContext;
        private readonly IContentSerializer _contentSerializer;

        /// <summary>
        /// The parameterless constructor pulls all five dependencies from the global service
        /// locator.
        /// </summary>
        public SiteDefinitionSerializer()
            : this(
                ServiceLocator.Current.GetInstance<ISiteDefinitionRepository>(),
                ServiceLocator.Current.GetInstance<ContentApiOptions>(),
                ServiceLocator.Current.GetInstance<ISiteDefinitionConverter>(),
                ServiceLocator.Current.GetInstance<IContentApiTrackingContextAccessor>(),
                ServiceLocator.Current.GetInstance<IContentSerializer>())
        {
        }

        private readonly ILogger _log = LogManager.GetLogger(typeof(SiteDefinitionSerializer));

        public SiteDefinitionSerializer(
            ISiteDefinitionRepository siteDefinitionRepository, ContentApiOptions options,
            ISiteDefinitionConverter siteDefinitionConverter,
            IContentApiTrackingContextAccessor contentApiTrackingContext, IContentSerializer contentSerializer)
        {
            _siteDefinitionRepository = siteDefinitionRepository;
            _options = options;
            _siteDefinitionConverter = siteDefinitionConverter;
            _contentApiTrackingContext = contentApiTrackingContext;
            _contentSerializer = contentSerializer;
        }

        public IDictionary<Guid, string> CreateSiteDefinition()
        {
            try
            {
                var context = CreateContext(_options);

                var sites = _siteDefinitionRepository.List();
                var siteDefinitions = new Dictionary<Guid, string>();
                foreach (var site in sites)
                {
                    // Each site is registered with its Id and Saved value before it is converted,
                    // so a site whose conversion throws has still been recorded.
                    _contentApiTrackingContext.Current.ReferencedSites.Add(
                        new ReferencedSiteMetadata(site.Id, site.Saved));

                    var keyValuePair = CreateContentGraphSiteDefinitionModelJson(site, context);
                    // Add throws ArgumentException if two sites produce the same model Id. That
                    // exception lands in the first catch below, and the whole call returns null.
                    siteDefinitions.Add(keyValuePair.Key, keyValuePair.Value);
                }

                return siteDefinitions;
            }
            catch (ArgumentException ex)
            {
                _log.Error("argument exception", ex);
            }
            catch (ContentNotFoundException ex)
            {
                _log.Error("content not found exception", ex);
            }
            catch (Exception ex)
            {
                _log.Error("internal server error", ex);
            }

            return null;
        }

        private KeyValuePair<Guid, string> CreateContentGraphSiteDefinitionModelJson(SiteDefinition siteDefinition,
            ConverterContext context)
        {
            // The dictionary key is the Id of the wrapped model, not anything read directly from
            // the SiteDefinition.
            var contentGraphSiteDefinitionModel = ContentGraphSiteDefinitionModel.Create(
                _siteDefinitionConverter.Convert(siteDefinition, context), _contentSerializer);

            var dictionary = AddSearchableSuffixToBaseFields(contentGraphSiteDefinitionModel);

            return new KeyValuePair<Guid, string>(contentGraphSiteDefinitionModel.Id, Serialize(dictionary));
        }


        private Dictionary<string, object> AddSearchableSuffixToBaseFields(
            ContentGraphSiteDefinitionModel contentGraphSiteDefinitionModel)
        {
            var properties = new Dictionary<string, object>();
            // A null model yields an empty dictionary, because the null-conditional skips the
            // walk. ForEachProperty swallows exceptions per property, so a property whose getter
            // throws is left out of the document without failing the site.
            contentGraphSiteDefinitionModel?.GetType().ForEachProperty(property =>
            {
                var sourceValue =
                    property.GetValue(contentGraphSiteDefinitionModel,
                        null); // Have to use source because Dalnonix uses dynamic properties

                // For example, a property named Foo that appears in
                // ContentTypeSerializer.SearchableBaseFields is stored as Foo___searchable, while
                // all other properties keep their names.
                if (ContentTypeSerializer.SearchableBaseFields.Contains(property.Name))
                {
                    properties.Add(property.Name + "___searchable",
                        sourceValue); // append ___searchable to fields which require exact match
                }
                else
                {
                    properties.Add(property.Name, sourceValue);
                }
            });

            return properties;
        }

        private ConverterContext CreateContext(ContentApiOptions contentApiOptions)
        {
            // The context carries the API options, the invariant culture and the default mode, and
            // its remaining arguments are null, null and true. It is built once per call and
            // shared by all sites.
            return new ConverterContext(contentApiOptions, null, null, true, CultureInfo.InvariantCulture,
                ContextMode.Default);
        }

        private string Serialize(Dictionary<string, object> value)
        {
            // Serializes with the same settings object that IContentSerializer exposes.
            return JsonConvert.SerializeObject(value, _contentSerializer.SerializerSettings);
        }
    }
}
