/*
 * Turns a CMS content item into the JSON string sent for indexing. CreateJsonContent loads the
 * item's content type and returns null when its base type is not in SupportedContentBaseTypes.
 * Otherwise it builds a converter context from the item's language and the query options, converts
 * the item through the content API converting service, and runs every registered model filter on
 * the result. It then forces the "Content" type name and the raw Content and DetectedLanguage
 * values onto the model, lets an optional interceptor swap the model, and serializes it with the
 * shared Json.NET settings. Failures are logged, reported through LoggingSender and rethrown.
 */
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using Dalnonix.ContentGraph.Cms.Config;
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer.Web;
using Dalnonix.ContentGraph.Core;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Constants;

namespace Dalnonix.ContentGraph.Cms.Core
{
    public class ContentSerializer
    {
        protected static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentSerializer));
        private readonly ContentConvertingService _contentConvertingService;
        private readonly ContentApiConfiguration _contentApiConfiguration;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly LoggingSender _loggingSender;
        private readonly QueryOptions _queryOption;
        private const string Content = "Content";
        private const string DetectedLanguage = "DetectedLanguage";

        /// <summary>
        /// Type name merged into every serialized model's ContentType list, so each indexed item
        /// carries it whatever its own type chain.
        /// </summary>
        private static readonly string[] DefaultContentTypes = new[] { Content };

        /// <summary>
        /// Injected at construction; CreateJsonContent hands each converted model and its context
        /// to these filters in enumeration order.
        /// </summary>
        internal IEnumerable<IContentApiModelFilter> ContentApiModelFilters { get; private set; }


        public ContentSerializer(ContentConvertingService contentConvertingService, 
            ContentApiConfiguration contentApiConfiguration, IContentTypeRepository contentTypeRepository,
            LoggingSender loggingSender, 
            IEnumerable<IContentApiModelFilter> contentApiModelFilters,
            QueryOptions queryOption)
        {
            _contentConvertingService = contentConvertingService;
            _contentApiConfiguration = contentApiConfiguration;
            _contentTypeRepository = contentTypeRepository;
            _loggingSender = loggingSender;
            ContentApiModelFilters = contentApiModelFilters;
            _queryOption = queryOption;
        }

        /// <summary>
        /// Supported content types.
        /// </summary>
        public string[] SupportedContentBaseTypes => new[] { "Page", "Media", "Image", "Video", "Block",
                "Catalog", "Node", "Product", "Variation", "Bundle", "Package" };


        /// <summary>
        /// Empty by default; being virtual, a subclass can supply its own list.
        /// </summary>
        public virtual string[] ParentAccessRightContentBaseTypes => new string[] { };

        /// <summary>
        /// Shorthand for the full overload with no interceptor and a flattened property model.
        /// </summary>
        public string CreateJsonContent(IContent content)
        {
            return CreateJsonContent(content, null, true);
        }

        public string CreateJsonContent(IContent content, Func<ContentApiModel, object> contentApiModelInterceptor, bool isFlatten = true)
        {
            // A null content throws on the first use of content.Name and lands in the catch, which
            // then reports Guid.Empty as the id.
            try
            {
                _logger.Information($"Creating json for content: {content.Name}.");

                var contentType = _contentTypeRepository.Load(content.ContentTypeID);

                // Compares the string form of the base type, so a block type gives "Block" and
                // passes. Any base type not in the list yields null rather than an exception, and
                // callers must handle that null result.
                if (!SupportedContentBaseTypes.Contains(contentType.Base.ToString()))
                {
                    _logger.Information($"The content type: {contentType.Name} is currently not supported. Content {content.Name} will not be indexed.");
                    return null;
                }

                var converterContext = CreateConverterContext(content, isFlatten);

                var contentApiModel = _contentConvertingService.ConvertToContentApiModel(content, converterContext);

                // Filters run after conversion but before the steps below, so the default type
                // name and raw property values set afterwards win over anything a filter sets for
                // them.
                foreach (var contentApiModelFilter in ContentApiModelFilters)
                {
                    contentApiModelFilter.Filter(contentApiModel, converterContext);
                }

                // Union appends "Content" only if it is absent and drops duplicates:
                // ["Page","ArticlePage"] becomes ["Page","ArticlePage","Content"], while a list
                // already holding "Content" keeps the same names.
                contentApiModel.ContentType = contentApiModel.ContentType
                    .Union(DefaultContentTypes)
                    .ToList();

                // Only properties named exactly Content or DetectedLanguage are copied, as their
                // raw property values, replacing whatever the converter produced under the same
                // key.
                foreach (var propertyName in content.Property.Keys.Where(t => (t == Content || t == DetectedLanguage)))
                {
                    if (!contentApiModel.Properties.ContainsKey(propertyName))
                    {
                        contentApiModel.Properties.Add(propertyName, content.Property.Get(propertyName).Value);
                    }
                    else
                    {
                        contentApiModel.Properties[propertyName] = content.Property.Get(propertyName).Value;
                    }
                }

                // An interceptor that returns null, or no interceptor at all, leaves the converted
                // model as the object that gets serialized.
                var contentModel = contentApiModelInterceptor != null ? contentApiModelInterceptor(contentApiModel) : null;

                contentModel = contentModel ?? contentApiModel;

                var json = SerializeContent(contentModel);
                _logger.Information($"Generated json {json} for content: {content.ContentGuid}.");
                return json;
            }
            catch (Exception exception)
            {
                var errorMessage = $"Serialization failed for content: {content?.ContentGuid ?? Guid.Empty}. {exception.Message}";
                _logger.Error(errorMessage);
                _loggingSender.Send(LoggingType.ContentSerialization, errorMessage ?? "", exception.StackTrace, LoggingLevel.Minimum);
                // Rethrows the original exception after reporting it, so callers still see the
                // failure.
                throw;
            }
        }

        /// <summary>
        /// Takes the configured options and sets flattening, master-language inclusion and absolute
        /// URLs on them before returning that same object.
        /// </summary>
        private ContentApiOptions CreateContentApiOptions(bool isFlatten = true, bool includeMasterLanguage = true)
        {
            var options = _contentApiConfiguration.GetOptions();
            options.SetFlattenPropertyModel(isFlatten);
            options.SetIncludeMasterLanguage(includeMasterLanguage);
            options.SetForceAbsolute(true);

            return options;
        }

        /// <summary>
        /// Builds the context used both for conversion and for every filter. The culture comes from
        /// the item's language branch, and an empty branch gives a null culture rather than an
        /// exception from CultureInfo. The content-link list holds just this item's link, and draft
        /// serialization is on only when AllowSyncDraftContent is set.
        /// </summary>
        public ConverterContext CreateConverterContext(IContent content, bool isFlatten = true)
        {
            var culturename = content.LanguageBranch();
            return new ContentGraphConverterContext(CreateContentApiOptions(isFlatten),
                null,
                "*",
                false,
                !string.IsNullOrEmpty(culturename) ? new CultureInfo(culturename) : null,
                ContextMode.Default,
                false,
                content != null ? new System.Collections.Generic.List<ContentReference> { content.ContentLink } : new System.Collections.Generic.List<ContentReference>(),
                0,
                isDraftSerialization: _queryOption.AllowSyncDraftContent);
        }

        /// <summary>
        /// Uses JsonNetSettings.Default(), so every model is written with the same Json.NET
        /// settings.
        /// </summary>
        public string SerializeContent(object value)
        {
            return JsonConvert.SerializeObject(value, JsonNetSettings.Default());
        }
    }
}
