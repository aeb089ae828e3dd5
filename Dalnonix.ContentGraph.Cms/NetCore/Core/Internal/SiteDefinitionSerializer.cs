/*
 * Turns every CMS site definition into a JSON string keyed by the site's model id. Each site is
 * converted with a shared invariant-culture converter context, wrapped in a graph site model, and
 * passed through the model transformer inside a fresh indexing scope before JSON serialization. A
 * named graph context is set for the whole run and cleared afterwards. Any exception ends the run
 * with null instead of a partial dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using EPiServer;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Tracking;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Internal;
using Newtonsoft.Json;
using ServiceConfigurationAttribute = EPiServer.ServiceLocation.ServiceConfigurationAttribute;
using Dalnonix.ContentGraph.Cms.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    [ServiceConfiguration(typeof(ISiteDefinitionSerializer), Lifecycle = ServiceInstanceScope.Transient)]
    public class SiteDefinitionSerializer : ISiteDefinitionSerializer
    {
        /// <summary>
        /// Static and async-local, so the scope created for one site is visible to code running in
        /// the same async flow.
        /// </summary>
        private static readonly AsyncLocal<ContentIndexingScope> _indexingScope = new AsyncLocal<ContentIndexingScope>();

        private readonly ISiteDefinitionRepository _siteDefinitionRepository;
        private readonly ContentApiOptions _options;
        private readonly ISiteDefinitionConverter _siteDefinitionConverter;
        private readonly IContentApiTrackingContextAccessor _contentApiTrackingContext;
        private readonly IContentGraphContextAccessor _contentGraphContextAccessor;
        private readonly ContentApiModelTransformer _modelTransformer;
        private readonly ILogger _log = LogManager.GetLogger(typeof(SiteDefinitionSerializer));

        public SiteDefinitionSerializer(
            ISiteDefinitionRepository siteDefinitionRepository,
            ContentApiOptions options,
            ISiteDefinitionConverter siteDefinitionConverter,
            IContentApiTrackingContextAccessor contentApiTrackingContext,
            IContentGraphContextAccessor contentGraphContextAccessor,
            ContentApiModelTransformer modelTransformer)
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
            // Set before any conversion so downstream code can see that site definitions are being
            // serialized; the finally block clears it even on failure.
            _contentGraphContextAccessor.Context = new ContentGraphContext("SiteDefinitionSerializer");

            try
            {
                var context = CreateContext(_options);

                var defs = _siteDefinitionRepository.List();
                var extracted = new Dictionary<Guid, string>();
                foreach (var siteDefinition in defs)
                {
                    // Each site is recorded as referenced, with its saved time, in the current
                    // Content API tracking context.
                    _contentApiTrackingContext.Current.ReferencedSites.Add(new ReferencedSiteMetadata(siteDefinition.Id, siteDefinition.Saved));
                    var info = CreateContentGraphSiteDefinitionModelJson(siteDefinition, context);
                    // Add throws ArgumentException on a duplicate id; the handler below logs it
                    // and the whole call returns null.
                    extracted.Add(info.Key, info.Value);
                }

                return extracted;
            }
            catch (ArgumentException ex)
            {
                _log.Error("argument exception", ex);
                return null;
            }
            catch (ContentNotFoundException ex)
            {
                _log.Error("content not found exception", ex);
                return null;
            }
            catch (Exception ex)
            {
                _log.Error("internal server error", ex);
                return null;
            }
            finally
            {
                _contentGraphContextAccessor.Context = null;
            }
        }

        private KeyValuePair<Guid, string> CreateContentGraphSiteDefinitionModelJson(SiteDefinition siteDefinition, ConverterContext context)
        {
            var model = ContentGraphSiteDefinitionModel.Create(_siteDefinitionConverter.Convert(siteDefinition, context));
            using (var indexingScope = CreateIndexingScope())
            {
                // Transformation starts at depth 0, with no property context and an empty stack of
                // content references.
                var newTypeModelObject = _modelTransformer.ConvertPropertyToDictionary(
                    scope: indexingScope,
                    context: null,
                    value: model,
                    depth: 0,
                    new Stack<ContentReference>());

                return new KeyValuePair<Guid, string>(model.Id, Serialize(newTypeModelObject));
            }
        }

        private static ConverterContext CreateContext(ContentApiOptions contentApiOptions)
        {
            // Uses an empty content reference and the invariant culture, so site output does not
            // depend on the current request's language.
            return new ConverterContext(ContentReference.EmptyReference, CultureInfo.InvariantCulture, contentApiOptions, ContextMode.Default, null, null, true);
        }

        /// <summary>
        /// Uses the content serializer's settings, so site JSON is formatted like content JSON.
        /// </summary>
        private static string Serialize(object value) => JsonConvert.SerializeObject(value, ContentSerializer.SerializerSettings);

        private static ContentIndexingScope CreateIndexingScope()
        {
            // Replaces any previous scope in this async flow; the caller's using block disposes
            // it.
            _indexingScope.Value = new ContentIndexingScope(true);
            return _indexingScope.Value;
        }

    }
}
