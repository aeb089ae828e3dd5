/*
 * Turns every CMS site definition into a JSON string keyed by site ID. Each site goes through the
 * Content API site converter and is wrapped in a ContentGraphSiteDefinitionModel. The model
 * transformer then flattens it to a dictionary inside a fresh indexing scope, and it is serialized
 * with the content serializer's Newtonsoft settings. A ContentGraphContext is set for the whole
 * run and cleared afterwards, and each site is recorded in the Content API tracking context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Tracking;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    [ServiceConfiguration(typeof(ISiteDefinitionSerializer), Lifecycle = ServiceInstanceScope.Singleton)]
    public class SiteDefinitionSerializer : ISiteDefinitionSerializer
    {
        /// <summary>
        /// The field is static and async-local, so it is shared by all instances but separate for
        /// each async flow; each CreateIndexingScope call replaces its value.
        /// </summary>
        private static readonly AsyncLocal<ContentIndexingScope> _indexingScope = new AsyncLocal<ContentIndexingScope>();
        private readonly ISiteDefinitionRepository _siteDefinitionRepository;
        private readonly ContentApiOptions _options;
        private readonly ISiteDefinitionConverter _siteDefinitionConverter;
        private readonly IContentApiTrackingContextAccessor _contentApiTrackingContext;
        private readonly ContentGraphContextAccessor _contentGraphContextAccessor;
        private readonly global::Dalnonix.ContentGraph.Cms.NetCore.Core.Internal.ContentApiModelTransformer _modelTransformer;

        /// <summary>
        /// Resolves every dependency from the service locator, so this constructor works only after
        /// the container is built.
        /// </summary>
        public SiteDefinitionSerializer()
            : this(
                ServiceLocator.Current.GetInstance<ISiteDefinitionRepository>(),
                ServiceLocator.Current.GetInstance<ContentApiOptions>(),
                ServiceLocator.Current.GetInstance<ISiteDefinitionConverter>(),
                ServiceLocator.Current.GetInstance<IContentApiTrackingContextAccessor>(),
                ServiceLocator.Current.GetInstance<ContentGraphContextAccessor>(),
                ServiceLocator.Current.GetInstance<global::Dalnonix.ContentGraph.Cms.NetCore.Core.Internal.ContentApiModelTransformer>())
        {
        }
		
        /// <summary>
        /// The field initializer runs whichever constructor is used, so both constructors get a
        /// logger.
        /// </summary>
        private readonly ILogger _log = LogManager.GetLogger(typeof(SiteDefinitionSerializer));

        public SiteDefinitionSerializer(
            ISiteDefinitionRepository siteDefinitionRepository,
            ContentApiOptions options,
            ISiteDefinitionConverter siteDefinitionConverter,
            IContentApiTrackingContextAccessor contentApiTrackingContext,
            ContentGraphContextAccessor contentGraphContextAccessor,
            global::Dalnonix.ContentGraph.Cms.NetCore.Core.Internal.ContentApiModelTransformer modelTransformer)
        {
            _siteDefinitionRepository = siteDefinitionRepository;
            _options = options;
            _siteDefinitionConverter = siteDefinitionConverter;
            _contentApiTrackingContext = contentApiTrackingContext;
            _contentGraphContextAccessor = contentGraphContextAccessor;
            _modelTransformer = modelTransformer;
        }

        public IDictionary<Guid, string> CreateSiteDefinition()
        {
            // Set before any conversion and cleared in finally, so it is in place only for this
            // call, whether the call succeeds or fails.
            _contentGraphContextAccessor.Context = new ContentGraphContext("SiteDefinitionSerializer");

            try
            {
                // One converter context, built with the invariant culture and default mode, is
                // reused for every site.
                var context = CreateContext(_options);
                var sites = _siteDefinitionRepository.List().ToList();
                var sessionModels = new Dictionary<Guid, string>();

                foreach (var site in sites)
                {
                    // Needs a current tracking context; each site is recorded with its ID and
                    // saved time before it is converted.
                    _contentApiTrackingContext.Current.ReferencedSites.Add(new ReferencedSiteMetadata(site.Id, site.Saved));
                    var sessionModel = CreateContentGraphSiteDefinitionModelJson(site, context);
                    // Dictionary.Add throws ArgumentException on a repeated site ID, and the
                    // handler below turns that into a null result.
                    sessionModels.Add(sessionModel.Key, sessionModel.Value);
                }

                return sessionModels;
            }
            catch (ArgumentException argEx)
            {
                // Every failure is logged and yields null, which discards the sites already
                // serialized; the handlers differ only in their message.
                _log.Error("argument exception", argEx);
                return null;
            }
            catch (ContentNotFoundException contentNotFoundEx)
            {
                _log.Error("content not found exception", contentNotFoundEx);
                return null;
            }
            catch (Exception e)
            {
                _log.Error("internal server error", e);
                return null;
            }
            finally
            {
                _contentGraphContextAccessor.Context = null;
            }
        }

        private KeyValuePair<Guid, string> CreateContentGraphSiteDefinitionModelJson(SiteDefinition siteDefinition, ConverterContext context)
        {
            var apiSiteDefinition = _siteDefinitionConverter.Convert(siteDefinition, context);
            var sessionModel = ContentGraphSiteDefinitionModel.Create(apiSiteDefinition);
            // The scope is disposed once the model has been transformed and serialized.
            using (var indexingScope = CreateIndexingScope())
            {
                var convertedSiteDefinitionModel = _modelTransformer.ConvertPropertyToDictionary(indexingScope, null, sessionModel);
                // The key is the ID carried by the converted model.
                return new KeyValuePair<Guid, string>(sessionModel.Id, Serialize(convertedSiteDefinitionModel));
            }
        }

        private ConverterContext CreateContext(ContentApiOptions contentApiOptions)
        {
            return new ConverterContext(contentApiOptions, null, null, true, CultureInfo.InvariantCulture, ContextMode.Default);
        }

        private ContentIndexingScope CreateIndexingScope()
        {
            // A new scope is created for each site and stored in the async-local before it is
            // returned.
            _indexingScope.Value = new ContentIndexingScope(true);
            return _indexingScope.Value;
        }

        private string Serialize(object value)
        {
            // Uses the shared settings from ContentSerializer.
            return JsonConvert.SerializeObject(value, ContentSerializer.SerializerSettings);
        }
    }
}
