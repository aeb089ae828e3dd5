/*
 * Turns one CMS content item into the JSON string exported to ContentGraph, or returns null when
 * synchronization is off or the item's base type is not supported. CreateJsonContent converts the
 * item to a ContentApiModel using a converter context built from a lazily copied set of Content
 * API options. It then runs every registered filter, adds the Content type name and the
 * Content/DetectedLanguage properties, and lets an optional interceptor swap the model before
 * serializing with SerializerSettings. On failure it logs locally and through the logging sender,
 * then rethrows.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Mvc.NewtonsoftJson;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.Query.Base;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.Core
{
    /// <summary>
    /// A service that converts CMS content to JSON model for export to ContentGraph.
    /// </summary>
    [ServiceConfiguration(typeof(IContentSerializer), Lifecycle = ServiceInstanceScope.Transient)]
    public class ContentSerializer : IContentSerializer
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentSerializer));
        private readonly IContentConverterProvider _contentConverterProvider;
        private readonly Lazy<ContentApiOptions> _contentApiOptions;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly ILoggingSender _loggingSender;
        private readonly IOptions<QueryOptions> _queryOptions;
        private readonly IContentGraphConverterContextFactory _cgConverterContextFactory;

        public IEnumerable<IContentApiModelFilter> ContentApiModelFilters { get; set; }

        private const int DefaultMaxDepth = 32;
        private const string Content = "Content";
        private const string DetectedLanguage = "DetectedLanguage";

        private static readonly string[] DefaultContentTypes = new[] { Content };

        public ContentSerializer(
            IContentConverterProvider contentConverterProvider,
            ContentApiOptions contentApiOptions,
            IContentTypeRepository contentTypeRepository,
            IContentGraphConverterContextFactory cgConverterContextFactory,
            ILoggingSender loggingSender,
            IEnumerable<IContentApiModelFilter> contentApiModelFilters,
            IOptions<QueryOptions> queryOptions)
        {
            _queryOptions = queryOptions;
            _contentConverterProvider = contentConverterProvider;
            // The options go through a JSON round trip, so the two flags set below change only
            // this serializer's own instance and not the injected ContentApiOptions. The copy is
            // built once, on the first CreateConverterContext call.
            _contentApiOptions = new Lazy<ContentApiOptions>(() =>
            {
                var options = JsonConvert.DeserializeObject<ContentApiOptions>(JsonConvert.SerializeObject(contentApiOptions));

                // Include empty content properties by default since we want to index them so that we can search for these fields later with empty value
                options.IncludeEmptyContentProperties = true;
                // With absolute URLs forced, links in the exported JSON carry their host instead
                // of being site-relative.
                options.ForceAbsolute = true;
                return options;
            });
            _contentTypeRepository = contentTypeRepository;
            ContentApiModelFilters = contentApiModelFilters;
            _loggingSender = loggingSender;
            _cgConverterContextFactory = cgConverterContextFactory;
        }

        /// <summary>
        /// Enums are written as their names rather than numbers, DateTime values are normalized to
        /// UTC, and no type metadata is emitted. Being virtual and settable, it can be replaced
        /// before SerializeContent runs.
        /// </summary>
        public virtual JsonSerializerSettings SerializerSettings { get; set; } = new JsonSerializerSettings
        {
            MaxDepth = DefaultMaxDepth,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            TypeNameHandling = TypeNameHandling.None,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            ContractResolver = new DefaultContractResolver(),
            Converters = new List<JsonConverter> { new StringEnumConverter(), new ProblemDetailsConverter(), new ValidationProblemDetailsConverter() } // Allow strings to be enums + required to allow correct serialization for type definitions
        };

        /// <summary>
        /// Matched against the string form of ContentType.Base. Items outside this list are skipped
        /// by CreateJsonContent and dropped by the content type loader. A new array is built on
        /// each access.
        /// </summary>
        public string[] SupportedContentBaseTypes => new[]
        {
            "Page",
            "Media",
            "Image",
            "Video",
            "Block",
            "Catalog",
            "Node",
            "Product",
            "Variation",
            "Bundle",
            "Package",
        };

        public virtual string[] ParentAccessRightContentBaseTypes => Array.Empty<string>();

        public string CreateJsonContent(IContent content)
        {
            return CreateJsonContent(content, null, true);
        }

        public string CreateJsonContent(
            IContent content,
            Func<ContentApiModel, object> contentApiModelInterceptor,
            bool isFlatten = true)
        {
            try
            {
                // A disabled sync yields null, the same result as an unsupported base type below,
                // so callers get no JSON in either case.
                if (_queryOptions.Value.SynchronizationEnabled == false)
                {
                    return null;
                }

                _logger.Information("Creating json for content: " + content.Name + ".");
                var contentType = _contentTypeRepository.Load(content.ContentTypeID);

                // This is an exact, case-sensitive string match, so any base name not in the list
                // returns null.
                if (!SupportedContentBaseTypes.Contains(contentType.Base.ToString()))
                {
                    _logger.Information($"The content type: {contentType.Name} is currently not supported. Content {content.Name} will not be indexed.");
                    return null;
                }

                // The same context goes to the converter and to every filter, so filters see the
                // options and flatten flag used for conversion.
                var converterContext = CreateConverterContext(content, isFlatten);

                //convert Content to ContentApiModel
                var converter = _contentConverterProvider.Resolve(content);
                var convertedContent = converter.Convert(content, converterContext);

                //Filter/Transform
                foreach (var filter in ContentApiModelFilters)
                {
                    // Filters mutate the model in place, in the order the injected sequence yields
                    // them. After the loop, Union adds Content to the ContentType list only if
                    // missing and also collapses duplicate names already there.
                    filter.Filter(convertedContent, converterContext);
                }

                // Insert default content types
                convertedContent.ContentType = convertedContent.ContentType.Union(DefaultContentTypes).ToList();

                // Insert all content property keys that provided in Property or DetectedLanguage fields
                var contentKeys = content.Property.Keys.Where(t => t == Content || t == DetectedLanguage);
                // Only the Content and DetectedLanguage properties are copied, and only when the
                // model lacks that key. For example, a raw Content value is added if the converter
                // produced none, while an existing Content entry is kept.
                foreach (var contentKey in contentKeys)
                {
                    if (!convertedContent.Properties.ContainsKey(contentKey))
                    {
                        convertedContent.Properties.Add(contentKey, content.Property.Get(contentKey).Value);
                    }
                }

                // If the interceptor is absent or returns null, the converted model is serialized.
                // Otherwise its returned object replaces the model entirely.
                var content1 = contentApiModelInterceptor?.Invoke(convertedContent);
                var obj = content1 ?? convertedContent;

                var json = SerializeContent(obj);
                _logger.Information($"Generated json {json} for content: {content.ContentGuid}.");

                return json;
            }
            catch (Exception ex)
            {
                // A null item is logged as Guid.Empty. The exception is rethrown after both logs,
                // so callers still see the failure.
                var logMessage = $"Serialization failed for content: {content?.ContentGuid ?? Guid.Empty}. {ex.Message}";
                _logger.Error(logMessage);
                _loggingSender.Send(LoggingType.Content, logMessage, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Builds the copied options on its first call and passes the draft-sync setting from
        /// QueryOptions to the factory.
        /// </summary>
        public ConverterContext CreateConverterContext(IContent content, bool isFlatten = true)
        {
            return _cgConverterContextFactory.CreateConverterContext(
                _contentApiOptions.Value,
                content,
                _queryOptions.Value.AllowSyncDraftContent,
                isFlatten);
        }

        /// <summary>
        /// Serializes the content.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>System.String.</returns>
        public string SerializeContent(object value)
        {
            return JsonConvert.SerializeObject(value, SerializerSettings);
        }
    }
}
