/*
 * Shapes content for the query service whenever the converter context is a
 * ContentGraphConverterContext. Other contexts fall back to the base behaviour or are left
 * untouched. ContentGraphContentConverter converts each non-metadata property with its own context
 * one level deeper, and picks the allowed depth from query options at the top level. For content
 * whose first other resolved converter is named CommerceContentConverter, it keeps only the link,
 * name and parent link from that converter's model. The three model filters then adjust the
 * finished ContentApiModel: one adds missing language versions, one replaces the parent link, and
 * one rewrites rich text values, including those inside nested blocks and lists, so their
 * structure becomes a JSON string.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using EPiServer.Web;
using EPiServer.Web.Routing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer.ContentApi.Core.Serialization.Internal;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Workarounds;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.ContentDelivery.Internal
{
    // We need a way to hook ourselves into the inner workings of the EPiCms core engine, in order to apply a few tweaks to it to make the necessary functionalities of Content Graph work.
    // Instead of creating a copy of their entire class (which isn't always possible on many newer versions of the core, some classes being sealed), we can and should override the methods we need,
    // on default instances of the given class we'd like to change.
    internal class ContentGraphContentConverter : DefaultContentConverter
    {
        /// <summary>
        /// Kept here as well as in the base class because ConvertProperty and
        /// ExtractCustomProperties resolve converters themselves.
        /// </summary>
        private readonly IPropertyConverterResolver _propertyConverterResolver;
        private IEnumerable<IContentConverterProvider> _contentConverterProviders; // Initialize lazily because when we inject it an exception is thrown due to some cyclic dependency
        /// <summary>
        /// Used only to resolve the content converter providers on first use.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Supplies ExpandLevel.ContentArea and ExpandLevel.Default, which set the allowed
        /// expansion depth of top-level properties.
        /// </summary>
        private readonly IOptions<QueryOptions> _queryOptions;
        /// <summary>
        /// Applied to every property value just before it is converted.
        /// </summary>
        private readonly XHtmlStringFormRemover _xhtmlStringFormRemover;

        /// <summary>
        /// Leaves every field unset; only the public constructor wires the dependencies this class
        /// reads.
        /// </summary>
        protected ContentGraphContentConverter() { }

        public ContentGraphContentConverter(IContentTypeRepository contentTypeRepository, ReflectionService reflectionService, IContentModelReferenceConverter contentModelService, IContentVersionRepository contentVersionRepository, global::EPiServer.ContentApi.Core.Internal.ContentLoaderService contentLoaderService, ContentGraphUrlResolverService urlResolverService, IPropertyConverterResolver propertyConverterResolver, ContentTypeResolver contentTypeResolver, XHtmlStringFormRemover xhtmlStringFormRemover, IServiceProvider serviceProvider, IOptions<QueryOptions> queryOptions) : base(contentTypeRepository, reflectionService, contentModelService, contentVersionRepository, contentLoaderService, urlResolverService, propertyConverterResolver, contentTypeResolver)
        {
            _propertyConverterResolver = propertyConverterResolver;
            _serviceProvider = serviceProvider;
            _queryOptions = queryOptions;
            _xhtmlStringFormRemover = xhtmlStringFormRemover;
        }

        /// <summary>
        /// Builds the property map by converting each non-metadata property that has a converter,
        /// raising the depth counter by one for each of them.
        /// </summary>
        protected override IDictionary<string, object> ExtractCustomProperties(IContent content, ConverterContext contentMappingContext)
        {
            // Plain delivery contexts carry no depth counters, so they keep the stock behaviour.
            if (contentMappingContext is not ContentGraphConverterContext contentGraphConverterContext)
            {
                return base.ExtractCustomProperties(content, contentMappingContext);
            }

            var properties = new Dictionary<string, object>();
            var contentType = GetContentTypeById(content.ContentTypeID);

            foreach (var contentData in content.Property.Where(x => !x.IsMetaData))
            {
                if (content is not null && ShouldPropertyBeIgnored(contentType, contentData, contentMappingContext))
                {
                    continue;
                }
                
                // Properties without a converter are left out of the map entirely rather than
                // stored as null.
                var converter = _propertyConverterResolver.Resolve(contentData);
                if (converter == null)
                {
                    continue;
                }

                if (contentGraphConverterContext.CurrentDeepLevels == 0) // At the top level the allowed depth depends on whether the property is a content area
                {
                    // The shared context is overwritten before each top-level property, so a
                    // content area gets ExpandLevel.ContentArea and every other property gets
                    // ExpandLevel.Default, whatever the previous property set.
                    contentGraphConverterContext.AllowedDeepLevels = (contentData is PropertyContentArea) ? _queryOptions.Value.ExpandLevel.ContentArea : _queryOptions.Value.ExpandLevel.Default;
                }

                // Each property gets its own context, so the increment below does not pile up on
                // the shared context across properties. At the top level every clone starts at 1,
                // so a nested conversion using that clone skips the depth reset above.
                var converterContext = contentGraphConverterContext.Clone();
                
                converterContext.CurrentDeepLevels++;
                
                var propertyModel = ConvertProperty(contentData, converterContext);

                AddToPropertyMap(properties, contentData.Name, propertyModel);
            }

            return properties;
        }

        /// <summary>
        /// Uses the commerce converter's model as the base only when the first other resolved
        /// converter is the commerce one; otherwise the stock default model is built.
        /// </summary>
        protected override ContentApiModel CreateDefaultModel(IContent content)
        {
            var probablyCommerceConverter = GetSecondConverter(content);
            if (!IsCommerceConverter(probablyCommerceConverter))
            {
                return base.CreateDefaultModel(content);
            }

            #region This applies to Episerver Commerce only

            // The commerce converter gets a fresh context with no reference, no language, default
            // options and default mode, so it never sees the Content Graph context or its depth
            // counters.
            var commerceModel = probablyCommerceConverter?.Convert(content, new ConverterContext((ContentReference)null, (CultureInfo)null, new global::EPiServer.ContentApi.Core.Configuration.ContentApiOptions(), ContextMode.Default, null, null, false));
            if (commerceModel == null)
            {
                return base.CreateDefaultModel(content);
            }

            // Only the link, the name and the parent link are taken over from the model created by Episerver Commerce
            var modelFromCommerce = new ContentApiModel
            {
                ContentLink = commerceModel.ContentLink,
                Name = commerceModel.Name,
                ParentLink = commerceModel.ParentLink
            };
            // Every other field of the commerce model is dropped; properties are filled in later
            // by the normal conversion.
            return modelFromCommerce;

            #endregion
        }

        /// <summary>
        /// Resolved and cached on first read, ordered by descending SortOrder so providers with a
        /// higher sort order are asked first.
        /// </summary>
        private IEnumerable<IContentConverterProvider> _propertyConverterProviders
        {
            get
            {
                if (_contentConverterProviders is null)
                {
                    _contentConverterProviders = _serviceProvider.GetServices<IContentConverterProvider>()
                        .OrderByDescending(p => p.SortOrder)
                        .ToList();
                }

                return _contentConverterProviders;
            }
        }

        /// <summary>
        /// Asks each provider in turn and returns the first non-null converter that is not this
        /// class, so the lookup cannot return itself; it returns null when no other converter
        /// exists.
        /// </summary>
        private IContentConverter GetSecondConverter(global::EPiServer.Core.IContent content)
        {
            return _propertyConverterProviders.Select(provider => provider.Resolve(content)).FirstOrDefault(converter => converter is not null && converter is not ContentGraphContentConverter);
        }

        private static bool IsCommerceConverter(IContentConverter converter)
        {
            // The type is matched by its simple name only, so any class with that name counts,
            // whatever its namespace.
            return converter is not null && converter.GetType().Name is "CommerceContentConverter";
        }

        /// <summary>
        /// Resolves the converter again and returns null when there is none. The property passes
        /// through the form remover first, and the value it returns is what gets converted.
        /// </summary>
        private IPropertyModel ConvertProperty(PropertyData propertyData, ConverterContext contentMappingContext)
        {
            var converter = _propertyConverterResolver.Resolve(propertyData);
            if (converter is null)
            {
                return null;
            }

            propertyData = _xhtmlStringFormRemover.HandleFormInXhtmlStringIssue(propertyData, contentMappingContext);
            var model = converter.Convert(propertyData, contentMappingContext);
            
            return model;
        }
    }

    /// <summary>
    /// Registered as a transient content API model filter, so a new instance serves each
    /// resolution.
    /// </summary>
    [ServiceConfiguration(typeof(IContentApiModelFilter), Lifecycle = ServiceInstanceScope.Transient)]
    public class ExistingLanguagesFilter : IContentApiModelFilter
    {
        private readonly IContentLoader _contentLoader;
        private readonly IUrlResolver _urlResolver;

        public ExistingLanguagesFilter(IContentLoader contentLoader, IUrlResolver urlResolver)
        {
            _contentLoader = contentLoader;
            _urlResolver = urlResolver;
        }

        /// <summary>
        /// Adds every language the content exists in to the model's language list without
        /// duplicating entries already there.
        /// </summary>
        public void Filter(ContentApiModel contentApiModel, ConverterContext converterContext)
        {
            if (converterContext is not ContentGraphConverterContext contentGraphConverterContext)
            {
                return;
            }
            
            // Models with no link or a zero id point at no stored content and are left unchanged.
            if (contentApiModel?.ContentLink?.Id is null or 0)
            {
                return;
            }

            if (!_contentLoader.TryGet(contentApiModel.ContentLink.ToContentReference(), out IContent content))
            {
                return;
            }

            // Non-localizable content has no language branches to add.
            if (!(content is ILocalizable localizable))
            {
                return;
            }

            if (localizable.ExistingLanguages == null)
            {
                return;
            }
            // Created only when absent, so entries already in the list are kept.
            contentApiModel.ExistingLanguages ??= [];
            foreach (var languageBranch in localizable.ExistingLanguages)
            {
                // Names are compared case-insensitively, so an existing "en" entry blocks adding
                // "EN" again.
                if(contentApiModel.ExistingLanguages.Any(l => l.Name.Equals(languageBranch.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // If the model already exists, skip continue to next
                    continue;
                }

                contentApiModel.ExistingLanguages.Add(new ContentLanguageModel
                {
                    DisplayName = languageBranch.DisplayName,
                    Name = languageBranch.Name,
                    Link = _urlResolver.GetUrl(content.ContentLink.ToReferenceWithoutVersion(), languageBranch.Name, new UrlResolverArguments { ForceCanonical = true })
                });
            }
        }

        /// <summary>
        /// Declares that the filter applies to ContentApiModel.
        /// </summary>
        public Type HandledContentApiModel
        {
            get
            {
                return typeof(ContentApiModel);
            }
        }
    }

    [ServiceConfiguration(typeof(IContentApiModelFilter), Lifecycle = ServiceInstanceScope.Transient)]
    public class ParentLinkFilter : IContentApiModelFilter
    {
        private readonly IContentLoader _contentLoader;
        private readonly IContentModelReferenceConverter _contentReferenceConverter;

        public ParentLinkFilter(IContentLoader contentLoader, IContentModelReferenceConverter contentReferenceConverter)
        {
            _contentLoader = contentLoader;
            _contentReferenceConverter = contentReferenceConverter;
        }

        /// <summary>
        /// Replaces the parent link with a reference built from the parent loaded in the content's
        /// own language when possible. Otherwise it falls back to a reference built from the bare
        /// parent link.
        /// </summary>
        public void Filter(ContentApiModel contentApiModel, ConverterContext converterContext)
        {
            if (converterContext is not ContentGraphConverterContext contentGraphConverterContext)
            {
                return;
            }

            // If the content cannot be loaded, the parent link set by earlier conversion stays as
            // it is.
            if (contentApiModel.ContentLink?.Id is not null && _contentLoader.TryGet(contentApiModel.ContentLink.ToContentReference(), out IContent content))
            {
                // Loading the parent in the child's language lets the reference converter build
                // the parent reference from that language version.
                if (content is ILocale locale && _contentLoader.TryGet(content.ParentLink, locale.Language, out IContent parentContent))
                {
                    contentApiModel.ParentLink = _contentReferenceConverter.GetContentModelReference(parentContent);
                    return;
                }

                // Reached for content without a locale or when the parent has no version in that
                // language.
                contentApiModel.ParentLink = _contentReferenceConverter.GetContentModelReference(content.ParentLink);
            }
        }

        public Type HandledContentApiModel
        {
            get
            {
                return typeof(ContentApiModel);
            }
        }
    }

    /// <summary>
    /// Registered as a transient filter; it only rewrites rich text when the configured rich text
    /// format is not Html and the property model is flattened.
    /// </summary>
    [ServiceConfiguration(typeof(IContentApiModelFilter), Lifecycle = ServiceInstanceScope.Transient)]
    public class XHtmlStringFilter : IContentApiModelFilter
    {
        private readonly IContentLoader _contentLoader;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly global::EPiServer.ContentApi.Core.Configuration.ContentApiOptions _originalContentApiOptions;
        /// <summary>
        /// Used only to serialise rich text structure. Enums become strings, no type names are
        /// written and depth is capped at DefaultMaxDepth; subclasses may override it.
        /// </summary>
        protected virtual Newtonsoft.Json.JsonSerializerSettings SerializerSettings { get; } = new Newtonsoft.Json.JsonSerializerSettings()
        {
            MaxDepth = DefaultMaxDepth,
            MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore,
            TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None,
            DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Utc,
            ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver(),
#pragma warning disable CA1861
            Converters = new List<Newtonsoft.Json.JsonConverter> { new Newtonsoft.Json.Converters.StringEnumConverter(), new Microsoft.AspNetCore.Mvc.NewtonsoftJson.ProblemDetailsConverter(), new Microsoft.AspNetCore.Mvc.NewtonsoftJson.ValidationProblemDetailsConverter() }
#pragma warning restore CA1861
        };

        private const int DefaultMaxDepth = 32;

        /// <summary>
        /// The original content API options are read only for RichTextFormat.
        /// </summary>
        public XHtmlStringFilter(IContentLoader contentLoader, global::EPiServer.ContentApi.Core.Configuration.ContentApiOptions originalContentApiOptions, IContentTypeRepository contentTypeRepository)
        {
            _contentLoader = contentLoader;
            _originalContentApiOptions = originalContentApiOptions;
            _contentTypeRepository = contentTypeRepository;
        }

        public void Filter(ContentApiModel contentApiModel, ConverterContext converterContext)
        {
            if (converterContext is not ContentGraphConverterContext contentGraphConverterContext)
            {
                return;
            }

            // Since we're now running this at the first level, we need to handle XHtmlString filtering for properties
            if (contentApiModel.ContentType is null || contentApiModel.ContentType.Count == 0)
            {
                return;
            }

            // The last entry of the model's content type list is used, for example "ArticlePage"
            // from ["Page", "ArticlePage"].
            var contentType = _contentTypeRepository.Load(contentApiModel.ContentType.Last());
            
            // When no type has that name, the type is loaded from the stored content's type id;
            // without loadable content the model is left unchanged.
            if (contentType == null)
            {
                if (contentApiModel.ContentLink?.Id is null || !_contentLoader.TryGet(contentApiModel.ContentLink.ToContentReference(), out IContent content))
                {
                    return;
                }
                contentType = _contentTypeRepository.Load(content.ContentTypeID);
            }

            FilterContentApiModel(contentType, converterContext, ref contentApiModel);
        }

        /// <summary>
        /// Shared entry point for the top-level model and for each nested block model, which is how
        /// nested rich text gets reached.
        /// </summary>
        private void FilterContentApiModel(global::EPiServer.DataAbstraction.ContentType contentType, ConverterContext converterContext, ref global::EPiServer.ContentApi.Core.Serialization.Models.ContentApiModel contentApiModel)
        {
            var contentTypeProperties = contentType?.PropertyDefinitions;

            // This filter is called for both flatten and unflatten property content type, but ContentGraph currently only need the flatten version
            if (contentTypeProperties == null || !converterContext.Options.FlattenPropertyModel)
            {
                return;
            }

            HandleXHtmlStringPropertyTypes(contentTypeProperties, converterContext, ref contentApiModel);
        }

        /// <summary>
        /// Walks only the definitions whose names are keys of the model's properties, so values
        /// removed by field restrictions are never touched.
        /// </summary>
        private void HandleXHtmlStringPropertyTypes(global::EPiServer.DataAbstraction.PropertyDefinitionCollection properties, ConverterContext converterContext, ref global::EPiServer.ContentApi.Core.Serialization.Models.ContentApiModel contentModel)
        {
            var contentModelPropNames = contentModel?.Properties?.Keys?.ToHashSet();
            // With the Html format, rich text is already plain markup and has no structure to
            // rewrite.
            if (contentModel == null || _originalContentApiOptions.RichTextFormat == global::EPiServer.ContentApi.Core.Configuration.RichTextFormat.Html || contentModelPropNames == null || !contentModelPropNames.Any())
            {
                return;
            }

            foreach (var property in properties.Where(p => contentModelPropNames.Contains(p.Name)))
            {
                // Only block-typed definitions and definitions whose type name is "XhtmlString"
                // are handled; every other property keeps its value.
                if (property != null && (property.Type.DataType == PropertyDataType.Block || property.Type.Name == "XhtmlString"))
                {
                    // This must be a content type property (like block, page, component)
                    if (property.Type.DataType is PropertyDataType.Block)
                    {
                        // A block property's type name is also the name of its content type, which
                        // supplies the nested property definitions.
                        var propertyContentType = _contentTypeRepository.Load(property.Type.Name);
                        if (propertyContentType != null)
                        {
                            if (property.Kind == PropertyDefinitionKind.List)
                            {
                                HandleGenericListProperty(propertyContentType, converterContext, property, ref contentModel);
                            }
                            else
                            {
                                HandleGenericProperty(propertyContentType, converterContext, property, ref contentModel);
                            }
                        }
                    }
                    // Handle XhtmlString
                    else
                    {
                        if (property.Kind == PropertyDefinitionKind.List)
                        {
                            HandleXhtmlStringListProperty(property, ref contentModel);
                        }
                        else
                        {
                            HandleXhtmlStringProperty(property, ref contentModel);
                        }
                    }
                }
            }
        }

        private void HandleGenericListProperty(ContentType contentType, ConverterContext converterContext, PropertyDefinition property, ref global::EPiServer.ContentApi.Core.Serialization.Models.ContentApiModel contentModel)
        {
            // A null value becomes an empty sequence, so the property ends up as an empty list.
            System.Collections.IEnumerable propertyValue = (System.Collections.IEnumerable)contentModel.Properties[property.Name] ?? Enumerable.Empty<object>();
            var newPropertyValue = new List<IDictionary<string, object>>();
            foreach (var pv in propertyValue)
            {
                // Items that are not dictionaries are dropped from the rebuilt list.
                if (pv is not IDictionary<string, object> pvObject)
                {
                    continue;
                }

                // Each item is wrapped in a temporary model so the same recursion can run on its
                // properties.
                var blockOrPageContentModel = new global::EPiServer.ContentApi.Core.Serialization.Models.ContentApiModel
                {
                    Properties = pvObject
                };
                FilterContentApiModel(contentType, converterContext, ref blockOrPageContentModel);
                newPropertyValue.Add(blockOrPageContentModel.Properties);
            }

            // The original list is replaced by the rebuilt list of filtered dictionaries.
            contentModel.Properties[property.Name] = newPropertyValue;
        }

        private void HandleGenericProperty(ContentType contentType, ConverterContext converterContext, PropertyDefinition property, ref global::EPiServer.ContentApi.Core.Serialization.Models.ContentApiModel contentModel)
        {
            var propertyModel = new global::EPiServer.ContentApi.Core.Serialization.Models.ContentApiModel() // This is done to preserve reference
            {
                Properties = (contentModel.Properties[property.Name] as Dictionary<string, object>) // To preserve reference
            };

            // The nested dictionary is changed in place and then written back under the same key.
            FilterContentApiModel(contentType, converterContext, ref propertyModel);
            contentModel.Properties[property.Name] = propertyModel.Properties;
        }

        private void HandleXhtmlStringProperty(PropertyDefinition property, ref global::EPiServer.ContentApi.Core.Serialization.Models.ContentApiModel contentModel)
        {
            if(!(contentModel.Properties[property.Name] is global::EPiServer.ContentApi.Core.Serialization.RichText.IRichTextModel expandoObject))
            {
                return; //Nothing to handle if user specified a fieldRestriction in graphql query
            }

            // The rich text model is replaced by the one returned with its structure as a JSON
            // string under SerializerSettings.
            var richTextModelWithStructureToString = expandoObject.WithStructureAsJsonString(SerializerSettings);
            contentModel.Properties[property.Name] = richTextModelWithStructureToString; 
        }

        private void HandleXhtmlStringListProperty(PropertyDefinition property, ref global::EPiServer.ContentApi.Core.Serialization.Models.ContentApiModel contentModel)
        {
            // A null list becomes an empty list; items that are not rich text models are dropped.
            System.Collections.IEnumerable propertyValue = (System.Collections.IEnumerable)contentModel.Properties[property.Name] ?? Enumerable.Empty<object>();
            var newPropertyValue = new List<global::EPiServer.ContentApi.Core.Serialization.RichText.IRichTextModel>();
            foreach (var pv in propertyValue)
            {
                var expandoObject = pv as global::EPiServer.ContentApi.Core.Serialization.RichText.IRichTextModel;
                if (expandoObject is null)
                {
                    continue;
                }

                var richTextModelWithStructureToString = expandoObject.WithStructureAsJsonString(SerializerSettings);
                newPropertyValue.Add(richTextModelWithStructureToString);
            }

            contentModel.Properties[property.Name] = newPropertyValue;
        }

        public Type HandledContentApiModel
        {
            get
            {
                return typeof(ContentApiModel);
            }
        }
    }
}
