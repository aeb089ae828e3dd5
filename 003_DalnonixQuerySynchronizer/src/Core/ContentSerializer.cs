/*
 * Converts a CMS content item into an indexable JSON string. CreateJsonContent first checks the
 * content type's base against SupportedContentBaseTypes and returns null for anything else. It
 * then builds a ConverterContext with flattened properties, absolute URLs and full expansion,
 * converts the item through the Content Delivery converting service, and runs each injected model
 * filter. It then adds the "Content" content type and the raw Content and DetectedLanguage
 * properties. An optional interceptor may replace the model before SerializeContent writes it with
 * Newtonsoft.Json. Any exception is logged locally, sent through LoggingSender and rethrown.
 */
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using Newtonsoft.Json;
using Dalnonix.Query.Base;
using Dalnonix.Query.Synchronizer.Config;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalnonix.Query.Synchronizer.Core
{
    public class ContentSerializer
    {
        private readonly ContentConvertingService _contentConvertingService;
        private readonly ContentApiConfiguration _contentApiConfiguration;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly LoggingSender _loggingSender;
        internal IEnumerable<IContentApiModelFilter> ContentApiModelFilters { get; private set; }

        protected static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentSerializer));

        /// <summary>
        /// Merged into each model's ContentType list with Union, so "Content" never appears twice.
        /// Referencing the const declared below is fine, because const values are fixed at compile
        /// time.
        /// </summary>
        private static readonly string[] DefaultContentTypes =
        {
            Content
        };

        private const string Content = nameof(Content);
        private const string DetectedLanguage = nameof(DetectedLanguage);

        public ContentSerializer(
            ContentConvertingService contentConvertingService,
            ContentApiConfiguration contentApiConfiguration,
            IContentTypeRepository contentTypeRepository,
            LoggingSender loggingSender,
            IEnumerable<IContentApiModelFilter> contentApiModelFilters)
        {
            this._contentConvertingService = contentConvertingService;
            this._contentApiConfiguration = contentApiConfiguration;
            this._contentTypeRepository = contentTypeRepository;
            this._loggingSender = loggingSender;
            this.ContentApiModelFilters = contentApiModelFilters;

        }

        /// <summary>
        /// Matched case-sensitively against contentType.Base.ToString(). A new array is built on
        /// every get, so callers cannot change the supported set.
        /// </summary>
        public string[] SupportedContentBaseTypes
        {
            get
            {
                return new string[] {"Page", "Media", "Image", "Video", "Block", "Catalog", "Node", "Product", "Variation", "Bundle", "Package" };
            }
        }

        public virtual string[] ParentAccessRightContentBaseTypes
        {
            get
            {
                return new string[] { };
            }
        }

        /// <summary>
        /// Uses no interceptor and keeps flattening on.
        /// </summary>
        public string CreateJsonContent(IContent content)
        {

            return CreateJsonContent(content, null);
        }

        public string CreateJsonContent(IContent content, Func<ContentApiModel, object> contentApiModelInterceptor, bool isFlatten = true)
        {
            try
            {

                _logger.Information($"Creating json for content: {content.Name}.");

                var contentType = _contentTypeRepository.Load(content.ContentTypeID);

                var supportedBaseTypes = SupportedContentBaseTypes;

                // A type whose base is "Page" passes. Any base not in the list makes the method
                // return null rather than throw, so callers must handle null.
                if (!supportedBaseTypes.Contains(contentType.Base.ToString()))
                {
                    _logger.Information($"The content type: {contentType.Name} is currently not supported. Content {content.Name} will not be indexed.");

                    return null;
                }

                var languageBranch = content.LanguageBranch();
                // The culture comes from the item's own language branch, so that language version
                // is rendered. An empty branch gives a null culture.
                var converterContext = CreateConverterContext(languageBranch, isFlatten);

                var convertToContentApiModel = this._contentConvertingService
                .ConvertToContentApiModel(content, converterContext);

                // Filters run in enumeration order and change the model in place, before the
                // defaults are added and before the interceptor runs.
                foreach (var contentApiModelFilter in ContentApiModelFilters)
                {
                    contentApiModelFilter.Filter(convertToContentApiModel, converterContext);
                }

                // For example, ["Page"] becomes ["Page","Content"], while ["Page","Content"] is
                // unchanged.
                convertToContentApiModel.ContentType = convertToContentApiModel.ContentType.Union(DefaultContentTypes).ToList();

                //Add Content and DetectedLanguage as indexed properties if they exists.
                foreach (var key in content.Property.Keys.Where(t => t == Content || t == DetectedLanguage))
                {
                    // A property already produced by the converter or the filters wins. The raw
                    // CMS value is only added when the key is missing.
                    if (!convertToContentApiModel.Properties.ContainsKey(key))
                    {
                        convertToContentApiModel.Properties.Add(key, content.Property.Get(key).Value);
                    }
                }

                // If the interceptor returns null, the converted model is serialized instead.
                var modifiedContent = contentApiModelInterceptor != null ? contentApiModelInterceptor(convertToContentApiModel) : null;

                var contentOut = modifiedContent ?? convertToContentApiModel;

                var serializedContent = SerializeContent(contentOut);

                _logger.Information($"Generated json {serializedContent} for content: {content.ContentGuid}.");

                return serializedContent;
            }
            catch (Exception exception)
            {
                // A null content throws at the first log line and lands here, so Guid.Empty is
                // reported for it.
                var exceptionMessage = $"Serialization failed for content: {content?.ContentGuid ?? Guid.Empty}. {exception.Message}";
                _logger.Error(exceptionMessage);
                // Send the log call to the correct dalnonix.
                _loggingSender.Send(LoggingType.SERIALIZE, exceptionMessage ?? "", exception.StackTrace, LoggingLevel.CRITICAL);
                // The bare throw keeps the original stack trace for callers after both logs are
                // written.
                throw;
            }
        }

        private ContentApiOptions CreateContentApiOptions(bool isFlatten = true)
        {
            var options = this._contentApiConfiguration.GetOptions();

            options.SetFlattenPropertyModel(isFlatten);
            // Forcing absolute links lets the indexed JSON resolve URLs without knowing the site
            // root.
            options.SetForceAbsolute(true);

            return options;
        }

        public ConverterContext CreateConverterContext(string languageBranch, bool isFlatten = true)
        {
            var returnContext = new ConverterContext(
                contentApiOptions: CreateContentApiOptions(isFlatten),
                localUrl: null, // Skip this. We always want to have the masked URL.
                expand: "*", // Skip this. We always want to have everything expanded.
                fallbackToDefaultCulture: true,
                culture: !string.IsNullOrEmpty(languageBranch) ? new CultureInfo(languageBranch) : null);

            return returnContext;
        }

        public string SerializeContent(object value)
        {
            return JsonConvert.SerializeObject(
                value,
                JsonNetSettings.Default(null));
        }
    }
}
