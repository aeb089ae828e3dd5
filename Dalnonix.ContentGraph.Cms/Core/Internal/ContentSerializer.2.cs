/*
 * Turns a single CMS content item into the JSON document sent for indexing, and exposes the
 * content base types that other services use to decide what is synchronized. CreateJsonContent
 * first checks the sync switch and the item's base type. It then makes the item's own site
 * current, converts the item through the resolved converter and the injected model filters, adds
 * to its content type list and a few raw properties, and serializes it with the shared static
 * settings. The current site and the graph context accessor are changed only for the length of one
 * call and are restored in a finally block. A null return means the item was skipped; a failure is
 * logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.ServiceLocation;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Dalnonix.ContentGraph.Cms.NetCore.Internal;
using Microsoft.AspNetCore.Mvc.NewtonsoftJson;
using EPiServer.Web;
using Dalnonix.ContentGraph.Cms.Configuration;
using Microsoft.Extensions.Options;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    [ServiceConfiguration(typeof(IContentSerializer), Lifecycle = ServiceInstanceScope.Transient)]
    public class ContentSerializer : IContentSerializer
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentSerializer));
        private readonly IContentConverterResolver _contentConverterResolver;
        private readonly Lazy<ContentApiOptions> _contentApiOptions;
        /// <summary>
        /// Kept unmodified so that its rich text format can be applied to each converter context.
        /// </summary>
        private readonly ContentApiOptions _originalContentApiOptions;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly ILoggingSender _loggingSender;
        private readonly IOptions<QueryOptions> _queryOptions;
        private readonly IContentGraphConverterContextFactory _cgConverterContextFactory;
        private readonly ContentGraphContextAccessor _contentGraphContextAccessor;
        private readonly ISiteDefinitionResolver _siteDefinitionResolver;
        /// <summary>
        /// Nesting limit used by the static serializer settings below.
        /// </summary>
        private const int DefaultMaxDepth = 32;
        private const string Content = "Content";
        private const string DetectedLanguage = "DetectedLanguage";
        /// <summary>
        /// Every serialized model gets this entry in its content type list; see the union in
        /// CreateJsonContent.
        /// </summary>
        private static readonly string[] DefaultContentTypes = new[] { Content };
        public IEnumerable<IContentApiModelFilter> ContentApiModelFilters { get; set; }

        /// <summary>
        /// Shared by all instances and settable, so replacing it changes serialization for every
        /// caller of SerializeContent; enums are written as strings and null values are left out.
        /// </summary>
        public static JsonSerializerSettings SerializerSettings
        {
            get;
            set;
        } = new JsonSerializerSettings
        {
            MaxDepth = DefaultMaxDepth,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            TypeNameHandling = TypeNameHandling.None,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver(),
            Converters = new List<JsonConverter>
            {
                new StringEnumConverter(),
                new ProblemDetailsConverter(),
                new ValidationProblemDetailsConverter()
            }
        };

        public ContentSerializer(IContentConverterResolver contentConverterResolver,
            ContentApiOptions contentApiOptions,
            IContentTypeRepository contentTypeRepository,
            IContentGraphConverterContextFactory cgConverterContextFactory,
            ILoggingSender loggingSender,
            IEnumerable<IContentApiModelFilter> contentApiModelFilters,
            ISiteDefinitionResolver siteDefinitionResolver,
            ContentGraphContextAccessor contentGraphContextAccessor,
            IOptions<QueryOptions> queryOptions)
        {
            _queryOptions = queryOptions;
            _contentConverterResolver = contentConverterResolver;
            _originalContentApiOptions = contentApiOptions;
            // Built on first use from a JSON round-trip copy of the injected options, so forcing
            // empty properties and absolute URLs on the copy leaves the injected instance
            // unchanged; since the service is transient, the copy is made at most once per
            // serializer instance.
            _contentApiOptions = new Lazy<ContentApiOptions>(() =>
            {
                var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<ContentApiOptions>(JsonConvert.SerializeObject(contentApiOptions));
                settings.IncludeEmptyContentProperties = true;
                settings.ForceAbsolute = true;
                return settings;
            });
            _contentTypeRepository = contentTypeRepository;
            ContentApiModelFilters = contentApiModelFilters;
            _loggingSender = loggingSender;
            _cgConverterContextFactory = cgConverterContextFactory;
            _contentGraphContextAccessor = contentGraphContextAccessor;
            _siteDefinitionResolver = siteDefinitionResolver;
        }

        /// <summary>
        /// A new array is built on each access; ContentTypeLoader also uses this list to pick which
        /// content types are synchronized, so overriding it changes both item and type
        /// synchronization.
        /// </summary>
        public virtual string[] SupportedContentBaseTypes => new[] { "Page", "Media", "Image", "Video", "Block", "Catalog", "Node", "Product", "Variation", "Bundle", "Package" };

        public virtual string[] ParentAccessRightContentBaseTypes => Array.Empty<string>();

        public string CreateJsonContent(IContent content)
        {
            return CreateJsonContent(content, null);
        }

        public string CreateJsonContent(IContent content, Func<ContentApiModel, object> contentApiModelInterceptor, bool isFlatten = true)
        {
            // When synchronization is off nothing is converted and null is returned, the same
            // result as for an unsupported type.
            if (!_queryOptions.Value.SynchronizationEnabled)
            {
                return null;
            }
            // Marks the ambient graph context as belonging to this serializer for the duration of
            // the call; finally clears it again.
            _contentGraphContextAccessor.Context = new ContentGraphContext(nameof(ContentSerializer));
            // The item is converted with its own site as SiteDefinition.Current, so site-dependent
            // values such as absolute URLs resolve against that site; the previous site is
            // restored in finally even if conversion throws.
            var originSite = _siteDefinitionResolver.GetByContent(content.ContentLink, true);
            var currentSite = SiteDefinition.Current;
            SiteDefinition.Current = originSite;
            try
            {
                _logger.Information($"Creating json for content: {content.Name}.");

                var contentType = _contentTypeRepository.Load(content.ContentTypeID);
                // The base type name, such as Page or Block, must be in SupportedContentBaseTypes;
                // otherwise the item is skipped and null returned.
                if (!SupportedContentBaseTypes.Contains(contentType.Base.ToString()))
                {
                    _logger.Information($"The content type: {contentType.Name} is currently not supported. Content {content.Name} will not be indexed.");
                    return null;
                }
                var context = CreateConverterContext(content, isFlatten);
                // Overrides the format on the context with the one from the injected options,
                // whatever the factory put there.
                context.Options.RichTextFormat = _originalContentApiOptions.RichTextFormat;
                var model = _contentConverterResolver.Resolve(content).Convert(content, context);

                // Each registered filter can modify the model in place before the content type
                // list is adjusted.
                foreach (var filter in ContentApiModelFilters)
                {
                    filter.Filter(model, context);
                }

                // For a model type StandardPage deriving from SitePageData, PageData and
                // ContentData, the names SitePageData, PageData and ContentData are appended after
                // the converter's own entries.
                if (_queryOptions.Value.IncludeInheritanceInContentType)
                {
                    var baseTypes = GetBaseTypes(contentType.ModelType).ToList();
                    model.ContentType.AddRange(baseTypes.Select(x => x.Name));
                }

                // Union appends Content only when it is absent, so the existing order is kept and
                // Content appears exactly once.
                model.ContentType = model.ContentType.Union(DefaultContentTypes).Distinct().ToList();

                // Raw values of properties named Content or DetectedLanguage are copied into the
                // model only when the converter did not already emit them; existing entries are
                // kept.
                var extractFields = content.Property.Keys.Where(t => t == Content || t == DetectedLanguage);
                foreach (var field in extractFields)
                {
                    if (!model.Properties.ContainsKey(field))
                    {
                        model.Properties.Add(field, content.Property.Get(field).Value);
                    }
                }
                // An interceptor may substitute a different object to serialize; if there is none,
                // or it returns null, the model itself is serialized.
                var jsonModel = contentApiModelInterceptor?.Invoke(model);
                jsonModel ??= model;

                var json = SerializeContent(jsonModel);
                _logger.Information($"Generated json {json} for content: {content.ContentGuid}.");
                return json;
            }
            catch (Exception ex)
            {
                // The failure is logged locally and sent as an index log entry, then rethrown so
                // the caller sees the original exception.
                _logger.Error($"Serialization failed for content: {content?.ContentGuid ?? Guid.Empty}.", ex);
                var msgText = $"Serialization failed for content: {content?.ContentGuid ?? Guid.Empty}. {ex.Message}";
                _loggingSender.Send(LoggingType.Index, msgText ?? "", ex.StackTrace);
                throw;
            }
            finally
            {
                SiteDefinition.Current = currentSite;
                _contentGraphContextAccessor.Context = null;
            }
        }

        /// <summary>
        /// Uses the adjusted option copy rather than the injected options, together with the
        /// configured version sync mode; the item is passed both as the content and as its context
        /// content.
        /// </summary>
        public ConverterContext CreateConverterContext(IContent content, bool isFlatten = true)
        {
            return _cgConverterContextFactory.CreateConverterContext(_contentApiOptions.Value, content, content, _queryOptions.Value.ContentVersionSyncMode, isFlatten);
        }

        public static string SerializeContent(object value)
        {
            return JsonConvert.SerializeObject(value, SerializerSettings);
        }

        /// <summary>
        /// Walks the class chain from the direct base upward, nearest first, and leaves out object;
        /// a null type or one with no base yields nothing.
        /// </summary>
        static IEnumerable<Type> GetBaseTypes(Type type)
        {
            if (type?.BaseType == null) yield break;

            for (var currentBaseType = type.BaseType; currentBaseType != null; currentBaseType = currentBaseType.BaseType)
            {
                if (currentBaseType != typeof(IContent) && currentBaseType != typeof(object))
                {
                    yield return currentBaseType;
                }
            }
        }
    }
}
