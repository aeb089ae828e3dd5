/*
 * Turns a CMS content item into a JSON string for synchronization. CreateJsonContent first checks
 * the synchronization switch and compares the content type's base against a fixed list. It then
 * converts the item with the resolved content converter, runs every registered model filter over
 * the result, adds the "Content" type and the Content/DetectedLanguage properties, lets an
 * optional interceptor replace the model, and serializes it with SerializerSettings. All converter
 * contexts built by one instance share a single lazily cloned options object, whose flatten flag
 * is set on each call. Failures are logged, reported through LoggingSender and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Microsoft.AspNetCore.Mvc.NewtonsoftJson;
using EPiServer.Cms.Shell;
using Dalnonix.Query.Synchronizer.Configuration;
using Microsoft.Extensions.Options;

namespace Dalnonix.Query.Synchronizer.Core
{
    [ServiceConfiguration(Lifecycle = ServiceInstanceScope.Transient)]
    public class ContentSerializer
    {
        private readonly IContentConverterProvider _contentConverterProvider;
        /// <summary>
        /// Holds a copy of the injected options made by a JSON round trip, so the settings changed
        /// below (empty properties, absolute URLs, flatten flag) never alter the injected instance;
        /// the copy is made on first use.
        /// </summary>
        private readonly Lazy<ContentApiOptions> _contentApiOptions;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly LoggingSender _loggingSender;
        private readonly IOptions<QueryOptions> _queryOptions;

        private const int DefaultMaxDepth = 32;

        private const string Content = "Content";
        private const string DetectedLanguage = "DetectedLanguage";
        /// <summary>
        /// Merged into every model's ContentType list so each serialized item also carries the
        /// generic "Content" type.
        /// </summary>
        private static readonly string[] DefaultContentTypes = { Content };
        protected static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentSerializer));

        internal IEnumerable<IContentApiModelFilter> ContentApiModelFilters { get; private set; }

        /// <summary>
        /// Enums are written as strings, no type names are emitted and dates are handled as UTC;
        /// the property is virtual and settable, and SerializeContent reads it on every call.
        /// </summary>
        public virtual JsonSerializerSettings SerializerSettings { get; set; } = new JsonSerializerSettings
        {
            MaxDepth = DefaultMaxDepth,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            TypeNameHandling = TypeNameHandling.None,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            ContractResolver = new DefaultContractResolver(),
            Converters = new List<JsonConverter>
            {
                new StringEnumConverter(),
                new ProblemDetailsConverter(),
                new ValidationProblemDetailsConverter()
            }
        };

        public ContentSerializer(
            IContentConverterProvider contentConverterProvider,
            ContentApiOptions contentApiOptions,
            IContentTypeRepository contentTypeRepository,
            LoggingSender loggingSender,
            IEnumerable<IContentApiModelFilter> contentApiModelFilters,
            IOptions<QueryOptions> queryOptions
            )
        {
                _queryOptions = queryOptions;
            _contentConverterProvider = contentConverterProvider;

            _contentApiOptions = new Lazy<ContentApiOptions>(
                () =>
                {
                    var clonedOptions =
                        JsonConvert.DeserializeObject<ContentApiOptions>(
                                JsonConvert.SerializeObject(contentApiOptions));

                    clonedOptions.IncludeEmptyContentProperties = true;
                    clonedOptions.ForceAbsolute = true;

                    return clonedOptions;
                });

            _contentTypeRepository = contentTypeRepository;
            ContentApiModelFilters = contentApiModelFilters;

            _loggingSender = loggingSender;
        }

        /// <summary>
        /// Compared with contentType.Base.ToString(); any base not listed makes CreateJsonContent
        /// return null. A new array is built on each read.
        /// </summary>
        public string[] SupportedContentBaseTypes
        {
            get
            {
                return new[] { "Page",
                    "Media",
                    "Image",
                    "Video",
                    "Block",
                    "Catalog",
                    "Node",
                    "Product",
                    "Variation",
                    "Bundle",
                    "Package"
                };
            }
        }

        /// <summary>
        /// Returns an empty array here; subclasses can override it.
        /// </summary>
        public virtual string[] ParentAccessRightContentBaseTypes
        {
            get
            {
                return new string[] { };
            }
        }

        public string CreateJsonContent(IContent content)
        {
            // Same as passing no interceptor and a flattened property model.
            return CreateJsonContent(content, null);
        }

        public string CreateJsonContent(
            IContent content,
            Func<EPiServer.ContentApi.Core.Serialization.Models.ContentApiModel, object> contentApiModelInterceptor,
            bool isFlatten = true)
        {
            try
            {
                // When synchronization is off this returns null before any logging, the same
                // result callers get for an unsupported type.
                if (!_queryOptions.Value.SynchronizationEnabled)
                {
                    return null;
                }

                _logger.Information($"Creating json for content: {content.Name}.");

                var contentType = _contentTypeRepository.Load(content.ContentTypeID);

                if (!SupportedContentBaseTypes.Contains(contentType.Base.ToString()))
                {
                    _logger.Information(
                        $"The content type: {contentType.Name} is currently not supported. Content {content.Name} will not be indexed.");
                    return null;
                }

                // An empty or null language branch gives a context with no culture.
                var converterContext = CreateConverterContext(content.LanguageBranch(), isFlatten);
                var contentApiModel = _contentConverterProvider.Resolve(content).Convert(content, converterContext);

                foreach (var apiModelFilter in ContentApiModelFilters)
                {
                    apiModelFilter.Filter(contentApiModel, converterContext);
                }

                // Union keeps the existing order and drops duplicates, so ["Page","StandardPage"]
                // becomes ["Page","StandardPage","Content"], and a list that already holds
                // "Content" is unchanged.
                contentApiModel.ContentType =
                    contentApiModel.ContentType.Union(DefaultContentTypes).ToList();

                //Include properties not included in properties model
                foreach (var propertyKey in
                    content.Property.Keys.Where(t => t == Content || t == DetectedLanguage))
                {
                    // Values produced by the converter win; only a missing key is filled with the
                    // raw property value.
                    if (!contentApiModel.Properties.ContainsKey(propertyKey))
                    {
                        contentApiModel.Properties.Add(propertyKey,
                            content.Property.Get(propertyKey).Value);
                    }
                }

                // An interceptor that returns null falls back to the converted model; otherwise
                // whatever object it returns is serialized.
                var userContentApiModel = contentApiModelInterceptor?.Invoke(contentApiModel) ??
                                        contentApiModel;

                var json = SerializeContent(userContentApiModel);

                _logger.Information($"Generated json {json} for content: {content.ContentGuid}.");

                return json;
            }
            catch (Exception ex)
            {
                // If content is null, the message uses Guid.Empty in place of the item's id.
                var message =
                    $"Serialization failed for content: {content?.ContentGuid ?? System.Guid.Empty}. {ex.Message}";
                _logger.Error(message);
                _loggingSender.Send(Base.LoggingType.ContentSync, message ?? "", ex.StackTrace);
                // Rethrows with the original stack, so callers still see the failure after it has
                // been logged and reported.
                throw;
            }
        }

        private ContentApiOptions CreateContentApiOptions(bool isFlatten = true)
        {
            // Sets the flag on the one cached options object and returns that same object, so
            // every context from this instance points at it with the flag of the latest call.
            _contentApiOptions.Value.SetFlattenPropertyModel(isFlatten);
            return _contentApiOptions.Value;
        }

        public ConverterContext CreateConverterContext(string languageBranch, bool isFlatten = true)
        {
            // The culture comes from the language branch; a name that .NET does not recognise
            // makes the CultureInfo constructor throw CultureNotFoundException, which
            // CreateJsonContent logs and rethrows.
            return new ConverterContext(CreateContentApiOptions(isFlatten), null, "*", true,
                !string.IsNullOrEmpty(languageBranch) ? new CultureInfo(languageBranch) : null);
        }

        public string SerializeContent(object value)
        {
            // Uses whatever SerializerSettings holds at call time.
            return JsonConvert.SerializeObject(value, SerializerSettings);
        }
    }
}
