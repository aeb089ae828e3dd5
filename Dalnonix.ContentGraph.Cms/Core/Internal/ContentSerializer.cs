/*
 * Turns one content item into a JSON string for the search service. It returns null when the item
 * should not be sent: synchronization is off, conventions exclude every content type, the item's
 * base type is not in the supported list, or conventions skip its model type. While it works it
 * puts a context tagged with the serializer's name on the shared accessor and makes the item's own
 * site the current site, and a finally block restores both. The model passes through the resolved
 * converter, then every registered model filter, then an optional interceptor, and the static
 * settings then write the JSON.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.Logging;
using EPiServer.Web;
using EPiServer.Turnstile.Contracts.Hmac;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;
using Dalnonix.ContentGraph.Cms.NetCore.Internal;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    [ServiceConfigurationAttribute(typeof(IContentSerializer), Lifecycle = ServiceInstanceScope.Default)]
    public class ContentSerializer : IContentSerializer
    {
        /// <summary>
        /// Static, so every instance shares this logger.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentSerializer));
        private readonly IContentConverterResolver _contentConverterResolver;
        private readonly ContentApiOptions _contentApiOptions;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IOptions<QueryOptions> _queryOptions;
        private readonly IContentGraphConverterContextFactory _cgConverterContextFactory;
        private readonly IContentGraphContextAccessor _contentGraphContextAccessor;
        private readonly ISiteDefinitionResolver _siteDefinitionResolver;

        /// <summary>
        /// Comes from the constructor or, when that argument is null, from the service locator.
        /// CreateJsonContent reads it before any other step, so it has to resolve.
        /// </summary>
        private readonly ConventionRepository _conventionRepository;
        private const int DefaultMaxDepth = 32;
        private const string Content = "Content";
        private const string DetectedLanguage = "DetectedLanguage";
        /// <summary>
        /// Merged into every model's ContentType list, so each serialized item carries this name.
        /// </summary>
        private static readonly string[] DefaultContentTypes = new[] { Content };

        [SuppressMessage("Major Code Smell", "S1104:Fields should not have public accessibility", Justification = "<Pending>")]
        public IEnumerable<IContentApiModelFilter> ContentApiModelFilters { get; set; }

        /// <summary>
        /// Static and settable, so replacing it changes the output of every instance and every
        /// SerializeContent call. Null values are dropped, enums are written as names, dates are
        /// written as UTC and no type names are emitted.
        /// </summary>
        public static JsonSerializerSettings SerializerSettings { get; set; } = new JsonSerializerSettings
        {
            MaxDepth = DefaultMaxDepth,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            TypeNameHandling = TypeNameHandling.None,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            ContractResolver = new DefaultContractResolver(),
            Converters = new List<JsonConverter>
            {
                new Newtonsoft.Json.Converters.StringEnumConverter(),
                new Microsoft.AspNetCore.Mvc.NewtonsoftJson.ProblemDetailsConverter(),
                new Microsoft.AspNetCore.Mvc.NewtonsoftJson.ValidationProblemDetailsConverter()
            }
        };

        public ContentSerializer(IContentConverterResolver contentConverterResolver,
            ContentApiOptions contentApiOptions,
            IContentTypeRepository contentTypeRepository,
            IContentGraphConverterContextFactory cgConverterContextFactory,
            IEnumerable<IContentApiModelFilter> contentApiModelFilters,
            ISiteDefinitionResolver siteDefinitionResolver,
            IContentGraphContextAccessor contentGraphContextAccessor,
            IOptions<QueryOptions> queryOptions,
            ConventionRepository conventionRepository = null)
        {
            _queryOptions = queryOptions;
            _contentConverterResolver = contentConverterResolver;
            _contentApiOptions = contentApiOptions;
            _contentTypeRepository = contentTypeRepository;
            ContentApiModelFilters = contentApiModelFilters;
            _cgConverterContextFactory = cgConverterContextFactory;
            _contentGraphContextAccessor = contentGraphContextAccessor;
            _siteDefinitionResolver = siteDefinitionResolver;
            
            // Fallback lookup through the global service locator, used when the container passes
            // no repository.
            _conventionRepository = conventionRepository ?? ServiceLocator.Current.GetInstance<ConventionRepository>();
        }

        /// <summary>
        /// Virtual, so a subclass can widen or narrow the list. CreateJsonContent compares it with
        /// the string form of the content type's Base.
        /// </summary>
        public virtual string[] SupportedContentBaseTypes => Configuration.Internal.Constants.GetDefaultSupportedContentBaseTypes();

        public virtual string[] ParentAccessRightContentBaseTypes => Array.Empty<string>();
        /// <summary>
        /// Retrieve serialized content
        /// </summary>
        /// <param name="content">Episerver return content</param>
        /// <param name="contentApiModelInterceptor">Custom model interceptor</param>
        /// <param name="isFlatten">If Set to true, flatten all Episerver properties to Dalnonix Graph properties directly</param>
        /// <returns></returns>
        public string CreateJsonContent(IContent content, Func<ContentApiModel, object> contentApiModelInterceptor, bool isFlatten = true)
        {
            // These checks run before any context or site switch, so nothing needs restoring when
            // they return null.
            if (!_queryOptions.Value.SynchronizationEnabled)
            {
                return null;
            }

            if (_conventionRepository.IsExcludeAllContentType())
            {
                return null;
            }

            _contentGraphContextAccessor.Context = new ContentGraphContext(nameof(ContentSerializer));

            // The current site is saved before the switch, so that converters see the item's own
            // site and the caller's site comes back afterwards.
            var siteDefinitionByContent = _siteDefinitionResolver.GetByContent(content.ContentLink, true);
            var currentSiteDefinition = SiteDefinition.Current;
            SiteDefinition.Current = siteDefinitionByContent;

            try
            {
                _logger.Information("Creating json for content: " + content.Name + ".");

                var contentType = _contentTypeRepository.Load(content.ContentTypeID);

                // A base type missing from the list is logged and yields null, and no conversion
                // is attempted.
                if (!SupportedContentBaseTypes.Contains(contentType.Base.ToString()))
                {
                    _logger.Information(
                        $"The content type: {contentType.Name} is currently not supported. Content {content.Name} will not be indexed.");
                    return null;
                }

                if (!_conventionRepository.ShouldSerializeContentType(contentType.ModelType))
                {
                    return null;
                }

                // The context starts from a copy of the options, and its rich-text format is then
                // set from the injected options.
                var converterContext = CreateConverterContext(content, isFlatten);

                converterContext.Options.RichTextFormat = _contentApiOptions.RichTextFormat;

                var contentConverter = _contentConverterResolver.Resolve(content);

                var contentApiModel = contentConverter.Convert(content, converterContext);

                // Filters change the model in place, in the order the container supplied them.
                foreach (var contentApiModelFilter in ContentApiModelFilters)
                {
                    contentApiModelFilter.Filter(contentApiModel, converterContext);
                }

                // Example: ["Page", "ArticlePage"] becomes ["Page", "ArticlePage", "Content"]. A
                // list that already holds "Content" is unchanged.
                contentApiModel.ContentType = contentApiModel.ContentType.Union(DefaultContentTypes).Distinct().ToList();

                // Add the content and detected language properties to the content model
                var properties = content.Property.Keys.Where(t => t == Content || t == DetectedLanguage);
                // Only the Content and DetectedLanguage properties are copied, and only when the
                // converter has not already added that key, so a converted value wins over the raw
                // one.
                foreach (var property in properties)
                {
                    if (!contentApiModel.Properties.ContainsKey(property))
                    {
                        contentApiModel.Properties.Add(property, content.Property.Get(property).Value);
                    }
                }


                // An interceptor that returns null falls back to the filtered model, so null never
                // reaches the serializer.
                var model = (contentApiModelInterceptor != null) ? contentApiModelInterceptor(contentApiModel) : contentApiModel;
                model ??= contentApiModel;

                var json = SerializeContent(model);
                _logger.Information($"Generated json for content: {content.ContentGuid}.");
                return json;
            }
            finally
            {
                // Runs on every exit from the try, including the null return for unsupported types
                // and any exception.
                SiteDefinition.Current = currentSiteDefinition;
                _contentGraphContextAccessor.Context = null;
            }
        }

        public ConverterContext CreateConverterContext(IContent content, bool isFlatten = true)
        {
            // The JSON round trip builds a separate options object, so forcing the two flags below
            // leaves the injected shared options untouched.
            var contentApiOptions = JsonConvert.DeserializeObject<ContentApiOptions>(JsonConvert.SerializeObject(_contentApiOptions));
            contentApiOptions.IncludeEmptyContentProperties = true;
            contentApiOptions.ForceAbsolute = true;

            // The item is passed in both content positions, together with the configured content
            // version sync mode.
            return _cgConverterContextFactory.CreateConverterContext(
                contentApiOptions, content, content, _queryOptions.Value.ContentVersionSyncMode, isFlatten);

        }

        /// <summary>
        /// Uses the shared static settings, so it serializes the same way as CreateJsonContent.
        /// </summary>
        public static string SerializeContent(object value) => JsonConvert.SerializeObject(value, SerializerSettings);
    }
}
