/*
 * Builds a schema of the CMS content types for a content graph. For each content type the indexing
 * evaluator allows, it builds a dummy content item, serializes it to an API model, and turns that
 * model's properties into ContentTypeMetadata with type names. Along the way, non-primitive CLR
 * types go into a per-call cache keyed by simple name, and block properties are emitted at once as
 * custom property type JSON. After the loop, abstract "Content" and "SiteDefinition" types are
 * added and every cached type is reflected into custom type JSON, with a "Search"-suffixed copy
 * for types reached through searchable properties. The result is sorted, filtered, validated, and
 * returned as an object or a string.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.RuntimeModel;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.Logging;
using EPiServer.SpecializedProperties;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Configuration.Internal;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    /// <summary>
    /// Holds only injected services; the caches used while building a schema are locals of each
    /// call, so runs share no mutable state.
    /// </summary>
    public class ContentTypeSerializer : IContentTypeSerializer
    {
        private readonly IDummyContentBuilder _dummyContentBuilder;
        private readonly IContentSerializer _contentSerializer;
        private readonly ILanguagesResolver _languagesResolver;
        private readonly QueryOptions _queryOptions;
        private readonly ContentApiOptions _contentApiOptions;
        private readonly IContentTypeLoader _contentTypeLoader;
        private readonly ILoggingSender _loggingSender;
        private readonly IPropertyUtil _propertyUtil;
        private readonly IIndexingEvaluator _indexingEvaluator;

        /// <summary>
        /// Built once from the same options instances the constructor stores; it is applied to each
        /// result after all metadata is assembled and before validation.
        /// </summary>
        private readonly ContentTypeFilter _contentTypeFilter;
        /// <summary>
        /// Appended to every result as given; empty when the shorter constructor is used.
        /// </summary>
        private readonly IEnumerable<IGraphLink> _graphLinks;
        /// <summary>
        /// Assembly-qualified names are needed because Type.GetType with a bare type name searches
        /// only the calling assembly and the core library; this full name lets the rich text model
        /// types be found in the content API core assembly.
        /// </summary>
        private static string ContentApiCoreAssemblyName = typeof(ContentApiModel).Assembly.FullName;
        protected static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentTypeSerializer));
        /// <summary>
        /// Returns a new array on each access; of the reflected base model fields, only "Name" is
        /// marked searchable.
        /// </summary>
        public static string[] SearchableBaseFields => new string[]{ "Name" };

        /// <summary>
        /// Leaves every injected field null, so only the static members are usable on an instance
        /// built this way.
        /// </summary>
        public ContentTypeSerializer()
        {

        }
        /// <summary>
        /// Delegates to the full constructor with an empty graph link sequence.
        /// </summary>
        public ContentTypeSerializer(
            IDummyContentBuilder dummyContentBuilder,
            IContentSerializer contentSerializer,
            ILoggingSender loggingSender,
            ILanguagesResolver languagesResolver,
            IContentTypeLoader contentTypeLoader,
            IPropertyUtil propertyUtil,
            IIndexingEvaluator indexingEvaluator,
            IOptions<QueryOptions> queryOptions,
            ContentApiOptions contentApiOptions
        ) : this(dummyContentBuilder, contentSerializer, loggingSender, languagesResolver, contentTypeLoader, propertyUtil, indexingEvaluator, Enumerable.Empty<IGraphLink>(), queryOptions, contentApiOptions)
        {

        }

        public ContentTypeSerializer(
            IDummyContentBuilder dummyContentBuilder,
            IContentSerializer contentSerializer,
            ILoggingSender loggingSender,
            ILanguagesResolver languagesResolver,
            IContentTypeLoader contentTypeLoader,
            IPropertyUtil propertyUtil,
            IIndexingEvaluator indexingEvaluator,
            IEnumerable<IGraphLink> graphLinks,
            IOptions<QueryOptions> queryOptions,
            ContentApiOptions contentApiOptions
        )
        {

            _languagesResolver = languagesResolver;
            _contentSerializer = contentSerializer;
            _loggingSender = loggingSender;
            _contentTypeLoader = contentTypeLoader;
            // The options value is read once and kept; later changes to what IOptions would return
            // are not seen.
            this._queryOptions = queryOptions.Value;
            this._propertyUtil = propertyUtil;
            this._indexingEvaluator = indexingEvaluator;
            this._contentApiOptions = contentApiOptions;
            _dummyContentBuilder = dummyContentBuilder;
            _graphLinks = graphLinks;
            _contentTypeFilter = new ContentTypeFilter(queryOptions.Value, _contentApiOptions);
        }
        /// <summary>
        /// Returns string.Empty only when no content type could be serialized; when synchronization
        /// is disabled it returns the ToString of an empty result instead.
        /// </summary>
        public async Task<string> CreateJsonForContentTypesAsync(CancellationToken cancellationToken = default(CancellationToken))
        {

            var contentTypesValidator = CreateContentTypesValidator();
            var contentTypeSerializeResult = await CreateJsonListForContentTypesAndCustomPropertiesInternal(contentTypesValidator,cancellationToken);
            if (contentTypeSerializeResult == null)
            {
                return string.Empty;
            }

            return contentTypeSerializeResult.ToString();
        }

        /// <summary>
        /// A fresh validator per call keeps content types from earlier runs out of this run's
        /// validation.
        /// </summary>
        private ContentTypesValidator CreateContentTypesValidator()
        {
            return new ContentTypesValidator(_loggingSender, _logger);
        }

        public async Task<ContentTypeSerializeResult> CreateJsonListForContentTypesAndCustomProperties(CancellationToken cancellationToken = default(CancellationToken))
        {
            return await CreateJsonListForContentTypesAndCustomPropertiesInternal(CreateContentTypesValidator(),cancellationToken);
        }

        /// <summary>
        /// Per-type metadata must be built first because that fills the special and searchable type
        /// caches that the later steps read. Synchronization disabled yields an empty result, and
        /// no serialized content type yields null.
        /// </summary>
        private async Task<ContentTypeSerializeResult> CreateJsonListForContentTypesAndCustomPropertiesInternal(ContentTypesValidator validator,CancellationToken cancellationToken = default(CancellationToken))
        {
            // When disabled, nothing is loaded or serialized.
            if (!_queryOptions.SynchronizationEnabled)
            {
                return new ContentTypeSerializeResult();
            }

            var contentTypeSerializeResult = new ContentTypeSerializeResult()
            {
                Languages = _languagesResolver.GetUsedLanguages()
            };

            // Keyed by Type.Name, so two types with the same simple name in different namespaces
            // share one entry, and the first one cached wins.
            var specialTypesCache = new Dictionary<string, Type>();
            var searchableTypesCache = new List<string>();
            ContentType[] contentTypes = _contentTypeLoader.GetContentTypes(true);
            foreach (var contentType in contentTypes)
            {
                // Content types the evaluator rejects are skipped silently, without logging.
                if (_indexingEvaluator.CanSyncContentType(contentType))
                {
                    // If the indexing job execution is terminated, stop the index immediately
                    cancellationToken.ThrowIfCancellationRequested();

                    // A failure in one content type is logged and sent, and the loop moves on;
                    // that type's metadata is not added to the result.
                    try
                    {
                        IContent dummyContent = _dummyContentBuilder.CreateDummy(contentType);
                        _contentSerializer.CreateJsonContent(dummyContent, (contentApiModel) =>
                        {
                            var metadata = CreateContentTypeMetadata(contentType, contentApiModel, dummyContent, specialTypesCache, contentTypeSerializeResult);

                            // Media, image and video types get an extra searchable String property
                            // named "Content" that the serialized model does not contain.
                            if (contentType.Base == ContentTypeBase.Media || contentType.Base == ContentTypeBase.Image || contentType.Base == ContentTypeBase.Video)
                            {
                                metadata.Properties.Add(new ContentTypePropertyMetadata()
                                {
                                    Name = "Content",
                                    Searchable = true,
                                    Type = "String",
                                    HelpText = string.Empty
                                });
                            }

                            // Runs after every property of this type is collected, so the Search
                            // suffix is applied to the final list.
                            UpdateSearchableTypes(metadata.Properties, searchableTypesCache, specialTypesCache);
                            // Dictionary.Add throws ArgumentException if two content types share a
                            // name.
                            contentTypeSerializeResult.ContentTypes.Add(contentType.Name, metadata);
                            return metadata;
                        }, false);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Failed to serialize for content type " + contentType?.Name, ex);
                        
                        var message = "Serialize content type. Exception: " + ex.Message;
                        
                        // The stack trace goes with the message, at Error level, under the
                        // IndexOrDelete logging type.
                        _loggingSender.Send(LoggingType.IndexOrDelete, message ?? "", ex.StackTrace, LoggingLevel.Error);
                    }
                }
            }
            // Checked before the synthetic Content and SiteDefinition types are added, so those
            // two never appear in a result on their own.
            if (!contentTypeSerializeResult.ContentTypes.Any())
            {
                return null;
            }

            // Both calls can add to specialTypesCache, so they must run before
            // UpdateCustomPropertyTypeList reads it.
            AddIContentPropertiesToContentTypeMetaData(contentTypeSerializeResult, specialTypesCache);
            AddSiteDefinitionMetaData(contentTypeSerializeResult, specialTypesCache);
            UpdateCustomPropertyTypeList(specialTypesCache, searchableTypesCache, contentTypeSerializeResult);

            foreach (var o in _graphLinks)
            {
                contentTypeSerializeResult.GraphLinks.Add(o);
            }

            contentTypeSerializeResult.SortCustomTypes();
            // The same PreventFieldCollision setting, negated, is passed to the validator below.
            contentTypeSerializeResult.UseTypedFieldNames = _queryOptions.PreventFieldCollision;
            // Filtering happens before validation, so types the filter removes are never
            // validated.
            _contentTypeFilter.Filter(contentTypeSerializeResult);

            foreach (var contentType in contentTypeSerializeResult.ContentTypes)
            {
                validator.AddContentType(contentType.Value);
            }

            validator.ValidateContentTypes(!_queryOptions.PreventFieldCollision);
            
            return contentTypeSerializeResult;
        }

        /// <summary>
        /// Once a type becomes searchable through any content type, every later searchable property
        /// of that type gets the suffix too. Content types processed earlier are not revisited.
        /// </summary>
        private void UpdateSearchableTypes(
            List<ContentTypePropertyMetadata> properties, 
            List<string> searchableTypesCache, 
            Dictionary<string, Type> specialTypesCache)
        {

            // Strips brackets so "[X]" and "X" map to the same cache entry.
            Func<string, string> getType = (type) =>
            {
                return type.Replace("[", "").Replace("]", ""); // Remove array brackets because array-ness is not indicative of searchability
            };
            // Only searchable properties whose bare type is a cached special type qualify.
            var newSearchableTypes = properties
                .Where(m => m.Searchable
                            && specialTypesCache.ContainsKey(getType(m.Type))
                            && !searchableTypesCache.Contains(getType(m.Type)))
                .Select(m => getType(m.Type));
            
            searchableTypesCache.AddRange(newSearchableTypes);

            // Examples: a searchable "[LinkNode]" whose bare type is in the cache becomes
            // "[LinkNodeSearch]", and "LinkNode" becomes "LinkNodeSearch". A non-searchable
            // property of the same type keeps its base name and points at the plain custom type.
            properties.ForEach(item =>
            {
                if (item.Searchable && searchableTypesCache.Contains(getType(item.Type)))
                {
                    if (item.Type.Contains("["))
                        item.Type = item.Type.Replace("]", "Search]");
                    else
                        item.Type = item.Type + "Search";
                }
            });
        }

        /// <summary>
        /// Builds the abstract "Content" type that each real content type lists in its ContentType
        /// array. It starts from an empty API model and runs every registered model filter over it,
        /// so the fields come from the filtered model rather than from any real content.
        /// </summary>
        private void AddIContentPropertiesToContentTypeMetaData(ContentTypeSerializeResult contentTypeSerializeResult, Dictionary<string, Type> specialTypesCache)
        {
            var contentApiModel = new ContentApiModel()
            {
                ContentType = new List<string>(),
                ExistingLanguages = new List<LanguageModel>()
            };

            // The converter context is created with no content, because no real item stands behind
            // this model.
            ConverterContext context = _contentSerializer.CreateConverterContext(null, true);
            foreach (var filter in _contentSerializer.ContentApiModelFilters)
            {
                filter.Filter(contentApiModel, context);
            }

            var properties = ExtractBasicProperties(contentApiModel, null, specialTypesCache);
            // A throwaway ContentType named "Content" stands in for a real definition when
            // property definitions are looked up.
            properties.AddRange(ExtractExtendProperties(new ContentType { Name = "Content" }, contentApiModel, null, specialTypesCache, contentTypeSerializeResult));

            var contentTypeMetadata = new ContentTypeMetadata()
            {
                Name = "Content",
                DisplayName = "Content",
                Description = string.Empty,
                Base = string.Empty,
                Abstract = true,
                Properties = properties
            };

            // This Add is not inside a try, so a real content type already named "Content" would
            // make it throw out of the whole run.
            contentTypeSerializeResult.ContentTypes.Add(contentTypeMetadata.Name, contentTypeMetadata);
        }

        /// <summary>
        /// Builds a "SiteDefinition" type from the properties of a fresh site definition model,
        /// plus a ContentRoots field of type ContentRootsModel. Its ContentType array is empty, so
        /// it does not derive from Content.
        /// </summary>
        private void AddSiteDefinitionMetaData(ContentTypeSerializeResult contentTypeSerializeResult, Dictionary<string, Type> specialTypesCache)
        {
            var contentGraphSiteDefinitionModel = new ContentGraphSiteDefinitionModel();
            var properties = ExtractBasicProperties(contentGraphSiteDefinitionModel, null, specialTypesCache);
            properties.Add(new ContentTypePropertyMetadata 
            {
                Name = "ContentRoots",
                Type = "ContentRootsModel"
            });

            // Registered directly rather than through the cache. With no visited list, nested
            // special types of ContentRootsModel are listed as dependencies but not expanded here.
            AddSpecialValueType(typeof(ContentRootsModel), contentTypeSerializeResult);

            var contentTypeMetadata = new ContentTypeMetadata()
            {
                Name = "SiteDefinition",
                DisplayName = "SiteDefinition",
                Description = string.Empty,
                Base = string.Empty,
                ContentType = Array.Empty<string>(),
                Properties = properties
            };

            contentTypeSerializeResult.ContentTypes.Add(contentTypeMetadata.Name, contentTypeMetadata);
        }

        /// <summary>
        /// Makes two passes over the cache. The first emits a plain custom type for every entry and
        /// follows nested special types. The second emits "Search" copies for entries named in
        /// searchableTypesCache.
        /// </summary>
        private void UpdateCustomPropertyTypeList(Dictionary<string, Type> specialTypes, List<string> searchableTypesCache, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            // Shared across each pass so a nested type reached from one entry is not expanded
            // again under a later one. Emitting is deduplicated by name in any case.
            var dependencyKeys = new List<Type>();
            foreach (var type in specialTypes)
            {
                dependencyKeys.Add(type.Value);
                AddSpecialValueType(type.Value, contentTypeSerializeResult, dependencyKeys);
            }

            // Cleared so the second pass expands nested types again, this time as their Search
            // variants.
            dependencyKeys.Clear();

            foreach (var searchableType in specialTypes.Where(m => searchableTypesCache.Contains(m.Key)))
            {
                dependencyKeys.Add(searchableType.Value);
                AddSpecialValueType(searchableType.Value, contentTypeSerializeResult, dependencyKeys, true);
            }
        }

        /// <summary>
        /// Basic model fields come before the serialized custom properties in the property list.
        /// ContentType is ["Content"], which ties each real type to the abstract Content type.
        /// </summary>
        private ContentTypeMetadata CreateContentTypeMetadata(ContentType contentType, ContentApiModel contentApiModel, IContent dummyContent, Dictionary<string, Type> specialTypesCache, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            var contentMetaData = new ContentTypeMetadata
             {
                Name = contentType.Name,
                DisplayName = contentType.DisplayName,
                SortOrder = contentType.SortOrder,
                Description = contentType.Description,
                Base = contentType.Base.ToString(),
                ContentType = new[] { "Content" }
            };

            contentMetaData.Properties.AddRange(ExtractBasicProperties(contentApiModel, dummyContent, specialTypesCache));
            contentMetaData.Properties.AddRange(ExtractExtendProperties(contentType, contentApiModel, dummyContent, specialTypesCache, contentTypeSerializeResult));

            return contentMetaData;
        }

        private List<ContentTypePropertyMetadata> ExtractBasicProperties(object contentApiModel, IContent dummyContent, Dictionary<string, Type> specialTypesCache)
        {
            var result = new List<ContentTypePropertyMetadata>();
            
            contentApiModel.GetOriginalType().ForEachProperty((property) =>
            {
                if (_propertyUtil.IsIgnored(property))
                {
                    return;
                }

                var value = property.GetValue(contentApiModel);
                // A null value is replaced by a new instance of the declared type so its runtime
                // type can be inspected. If that also gives null, the declared type is used.
                value ??= property.PropertyType.CreateInstance();

                // The runtime type is preferred because a property's declared type can be less
                // specific than the value it holds.
                var propertyType = value?.GetOriginalType() ?? property.PropertyType;
                var typeName = propertyType.GetPropertyDataTypeName();
                var propertyMetadata = new ContentTypePropertyMetadata(property.Name, value, null, null, _propertyUtil)
                {
                    Searchable = IsSearchableBaseField(property.Name),
                    Type = this.ReplaceLanguageModelType(typeName)
                };

                result.Add(propertyMetadata);

                // Special types are cached so their shape is emitted later as a custom property
                // type.
                if (propertyType.IsSpecialType())
                {
                    CacheSpecialType(propertyType, specialTypesCache);
                }
            }, "Properties");

            return result;
        }

        /// <summary>
        /// Handles the dynamic property dictionary, excluding reserved names, in three cases: a
        /// list of blocks, a single block, or any other value. Block types are emitted straight
        /// away through AddBlockType under names chosen by the property utility. Other values are
        /// resolved to a type name, and special types are cached for later.
        /// </summary>
        private List<ContentTypePropertyMetadata> ExtractExtendProperties(ContentType contentType, ContentApiModel contentApiModel, IContent dummyContent, Dictionary<string, Type> specialTypesCache, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            var result = new List<ContentTypePropertyMetadata>();
            var properties = contentApiModel.Properties.Where(x => !Constants.ReservedNames.Contains(x.Key));
            foreach (var pair in properties)
            {
                var propertyType = _propertyUtil.GetPropertyDefinition(contentType, pair.Key);
                var propertyValueType = this.GetPropertyModelValueType(pair.Value);
                var propertyMetadata = new ContentTypePropertyMetadata(pair.Key, pair.Value, propertyType, contentType, _propertyUtil);
                if (pair.Value is GenericListPropertyModel<BlockPropertyModel> blockListPropertyModel)
                {
                    // Only the first item decides the block type of the whole list; an empty list
                    // makes this index throw.
                    var typeName = _propertyUtil.GetContentBlockTypeName(contentType, blockListPropertyModel.Values[0]);
                    // A block type name X becomes the array form "[X]".
                    propertyMetadata.Type = $"[{typeName}]";
                    AddBlockType(typeName, blockListPropertyModel.Values[0], specialTypesCache, contentTypeSerializeResult);
                }
                else if (pair.Value is BlockPropertyModel blockPropertyModel)
                {
                    propertyMetadata.Type = _propertyUtil.GetContentBlockTypeName(contentType, blockPropertyModel);
                    AddBlockType(propertyMetadata.Type, blockPropertyModel, specialTypesCache, contentTypeSerializeResult);
                }
                else
                {
                    // Falls back to the runtime type of the value when resolving the model's value
                    // type gave nothing.
                    propertyMetadata.Type = (propertyValueType ?? pair.Value?.GetType()).GetPropertyDataTypeName();
                    
                    var propertyTypeString = (propertyValueType ?? pair.Value?.GetType()).GetPropertyDataTypeName();
                    propertyMetadata.Type = this.ReplaceLanguageModelType(propertyTypeString);
                    if (propertyValueType.IsSpecialType())
                    {
                        CacheSpecialType(propertyValueType, specialTypesCache);
                    }
                }

                try
                {
                    // PropertyXhtmlString is especial case and no value can be fetched back from IContent
                    // so it should be added with reflection here.
                    if (propertyValueType == null && pair.Value == null)
                    {
                        if (propertyType?.Type?.DefinitionType == typeof(PropertyXhtmlString))
                        {
                            // MixedHtml maps to MixedHtmlModel and Structured maps to
                            // StructuredElementNode. Any other format keeps the type name set
                            // above.
                            if (_contentApiOptions.RichTextFormat == RichTextFormat.MixedHtml)
                            {
                                var type = Type.GetType($"EPiServer.ContentApi.Core.Serialization.RichText.MixedHtmlModel, {ContentApiCoreAssemblyName}");

                                // Type.GetType returns null when the type is not found, so a
                                // missing type is only logged and the property keeps its earlier
                                // type.
                                if (type == null)
                                {
                                    _logger.Error("Can not identify the type for PropertyXhtmlString during content type serialization.");
                                }
                                else
                                {
                                    // Cached so the rich text model's structure is emitted as a
                                    // custom type too.
                                    CacheSpecialType(type, specialTypesCache);
                                    propertyMetadata.Type = "MixedHtmlModel";
                                }
                            }

                            if (_contentApiOptions.RichTextFormat == RichTextFormat.Structured)
                            {
                                var type = Type.GetType($"EPiServer.ContentApi.Core.Serialization.RichText.StructuredElementNode, {ContentApiCoreAssemblyName}");

                                if (type == null)
                                {
                                    _logger.Error("Can not identify the type for PropertyXhtmlString during content type serialization.");
                                }
                                else
                                {
                                    CacheSpecialType(type, specialTypesCache);
                                    propertyMetadata.Type = "StructuredElementNode";
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Error("Can not identify the type for PropertyXhtmlString during content type serialization.", e);
                }

                // The property is added even when rich text type resolution failed or threw.
                result.Add(propertyMetadata);
            }

            return result;
        }

        /// <summary>
        /// Skips primitives, string and DateTime, and keys entries by simple name with the first
        /// registration winning. The generic wrapper is removed first, so the entry holds the type
        /// returned by WithoutGeneric.
        /// </summary>
        private void CacheSpecialType(Type propertyType, Dictionary<string, Type> specialTypesCache)
        {
            var coreType = propertyType.WithoutGeneric();
            var isStringType = !coreType.IsSpecialType() && coreType == typeof(string);
            var isDateType = !coreType.IsSpecialType() && coreType == typeof(DateTime);
            if (!specialTypesCache.ContainsKey(coreType.Name) && !coreType.IsPrimitive && !isStringType && !isDateType)
            {
                specialTypesCache.Add(coreType.Name, coreType);
            }
        }

        /// <summary>
        /// Builds one custom type for a block, recursing into nested blocks and block lists. Nested
        /// names come from the property utility, combining the parent name with the value type
        /// name. Child types are emitted before the parent, and because AddTypeToCustomTypeList
        /// keeps the first entry per name, a block name reused later keeps its first shape.
        /// </summary>
        private void AddBlockType(string name, BlockPropertyModel block, Dictionary<string, Type> specialTypesCache, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            var propertyTypeMetadata = new PropertyTypeMetadata
            {
                Name = name
            };
            var dependencyKeys = new List<string>();
            var properties = block.Properties.Where(x => !Constants.ReservedNames.Contains(x.Key));
            foreach (var pair in properties)
            {
                var propertyValueTypeMetadata = new PropertyValueTypeMetadata
                {
                    Name = pair.Key,
                    Type = typeof(string).Name,
                };
                if (pair.Value is BlockPropertyModel blockPropertyModel)
                {
                    propertyValueTypeMetadata.Type = _propertyUtil.GetTypeName(name, blockPropertyModel.PropertyDataProperty.PropertyValueType.Name);
                    propertyTypeMetadata.Properties.Add(propertyValueTypeMetadata);
                    // For nested blocks the dependency recorded is the property key, while special
                    // value types below record their type name.
                    dependencyKeys.Add(pair.Key);
                    AddBlockType(propertyValueTypeMetadata.Type, blockPropertyModel, specialTypesCache, contentTypeSerializeResult);
                }
                else if (pair.Value is GenericListPropertyModel<BlockPropertyModel> blockListPropertyModel)
                {
                    // Only the first block in the list defines the element type.
                    var model = blockListPropertyModel.Value[0];
                    var typeName = _propertyUtil.GetTypeName(name, model.PropertyDataProperty.PropertyValueType.Name);
                    propertyValueTypeMetadata.Type = $"[{typeName}]";
                    propertyTypeMetadata.Properties.Add(propertyValueTypeMetadata);
                    dependencyKeys.Add(pair.Key);
                    AddBlockType(typeName, model, specialTypesCache, contentTypeSerializeResult);
                }
                else
                {
                    var propertyModelValueType = this.GetPropertyModelValueType(pair.Value);
                    var propertyTypeString = (propertyModelValueType).GetPropertyDataTypeName();
                    var propertyType = this.ReplaceLanguageModelType(propertyTypeString);
                    propertyTypeMetadata.Properties.Add(propertyValueTypeMetadata);
                    propertyValueTypeMetadata.Type = propertyType;
                    // Special value types are cached for later emission and recorded as a
                    // dependency under their type string.
                    if (propertyModelValueType.IsSpecialType())
                    {
                        CacheSpecialType(propertyModelValueType, specialTypesCache);
                        dependencyKeys.Add(propertyType);
                    }
                }
            }
            AddTypeToCustomTypeList(name, propertyTypeMetadata, dependencyKeys, contentTypeSerializeResult);
        }
       
        /// <summary>
        /// Reflects a CLR type into a custom type named Type.Name, plus "Search" when
        /// parentIsSearchable. Interface types and interface-typed properties are skipped. Nested
        /// special types are expanded only when a visited list is given and does not yet hold their
        /// FullName. Each one is added to the list before recursing, which stops cycles.
        /// </summary>
        private void AddSpecialValueType(
            Type valueType, 
            ContentTypeSerializeResult contentTypeSerializeResult, 
            IList<Type> visitedTypes = null, 
            bool parentIsSearchable = false)
        {
            if (valueType.IsInterface)
            {
                return;
            }

            var searchableSuffix = parentIsSearchable ? "Search" : "";

            // LanguageModel is emitted under the ContentLanguageModel shape and name.
            var type = IsLanguageModel(valueType.Name)
                ? typeof(ContentLanguageModel)
                : valueType;

            var propertyTypeMetadata = new PropertyTypeMetadata
            {
                Name = type.Name + searchableSuffix
            };
            var dependencies = new List<string>();
            type.ForEachProperty((property) =>
            {
                if (_propertyUtil.IsIgnored(property))
                {
                    return;
                }

                var propertyType = property.PropertyType;
                if (propertyType.IsInterface)
                {
                    return;
                }

                var isSpecialType = propertyType.IsSpecialType();
                var isContentApiModel = isSpecialType && propertyType == typeof(ContentApiModel);
                if (isSpecialType && !isContentApiModel)
                {
                    var specialType = property.PropertyType.WithoutGeneric();
                    // With a null list, the comparison is null == false, which is false, so no
                    // recursion happens. The dependency is still recorded below.
                    if (visitedTypes?.Any(m => m.FullName == specialType.FullName) == false)
                    {
                        visitedTypes.Add(specialType);
                        this.AddSpecialValueType(specialType, contentTypeSerializeResult, visitedTypes, parentIsSearchable);
                    }

                    dependencies.Add(ReplaceLanguageModelType(specialType.Name) + searchableSuffix);
                }

                // ContentApiModel properties become a reference to the IContent type instead of
                // being expanded.
                var propertyTypeString = isContentApiModel ? "IContent" : propertyType.GetPropertyDataTypeName();
                propertyTypeString = this.ReplaceLanguageModelType(propertyTypeString);
                if (isContentApiModel)
                {
                    propertyTypeString = propertyTypeString.Contains("]") ? "[IContent]" : "IContent";
                }

                // In a Search copy, nested special types point at their Search variants. For
                // example, "[ImageNode]" becomes "[ImageNodeSearch]" and "ImageNode" becomes
                // "ImageNodeSearch".
                if (parentIsSearchable && isSpecialType && !isContentApiModel)
                {
                    propertyTypeString = propertyTypeString.Contains("]")
                        ? propertyTypeString.Replace("]", "Search]")
                        : propertyTypeString += "Search";
                }

                // Counts properties whose generic-stripped type is string-assignable, as long as
                // the property is not a special type.
                var isStringType = !isSpecialType && typeof(string).IsAssignableFrom(propertyType.WithoutGeneric());
                
                propertyTypeMetadata.Properties.Add(new PropertyValueTypeMetadata
                {
                    Name = property.Name,
                    Type = propertyTypeString,
                    Searchable = parentIsSearchable && (isSpecialType || isStringType)
                });
            }, null);
            AddTypeToCustomTypeList(propertyTypeMetadata.Name, propertyTypeMetadata, dependencies, contentTypeSerializeResult);
        }

        /// <summary>
        /// Keeps the first JSON entry per name and ignores later ones. Null members are left out of
        /// the JSON.
        /// </summary>
        private static void AddTypeToCustomTypeList(string name, PropertyTypeMetadata propertyTypeMetadata, IEnumerable<string> dependencies, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            if (!contentTypeSerializeResult.CustomPropertyTypeJsons.Select(x => x.Name).Contains(name))
            {
                var json = JsonSerializer.Serialize(propertyTypeMetadata, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
                contentTypeSerializeResult.CustomPropertyTypeJsons.Add(new CustomPropertyTypeModel{Name = name, Json = json, Dependencies = dependencies});
            }
        }

        /// <summary>
        /// Returns null for a null value. For flattenable models it uses the runtime type of the
        /// flattened value; when that gives nothing, it resolves the original type from the
        /// property model's type. Any exception is swallowed: if Flatten throws, the result is
        /// null, and if the resolution throws, the type stays as it was before.
        /// </summary>
        private Type GetPropertyModelValueType(object propertyValue)
        {
            if (propertyValue == null)
            {
                return null;
            }

            Type type = null;
            try
            {
                if (propertyValue is IFlattenableProperty flattenablePropertyModel)
                {
                    type = flattenablePropertyModel.Flatten()?.GetType();
                }
                type ??= propertyValue.GetType().ResolveOriginalTypeFromIPropertyModel();
            }
            catch
            {
                // ignored
            }

            return type;
        }

        private bool IsSearchableBaseField(string fieldName)
        {
            return SearchableBaseFields.Contains(fieldName);
        }

        /// <summary>
        /// Matches only the exact names "LanguageModel" and "[LanguageModel]".
        /// </summary>
        private bool IsLanguageModel(string typeName)
        {
            return typeName == nameof(LanguageModel) || typeName == $"[{nameof(LanguageModel)}]";
        }

        /// <summary>
        /// For example, "[LanguageModel]" becomes "[ContentLanguageModel]", while any other name,
        /// such as "LanguageModels", is returned unchanged.
        /// </summary>
        private string ReplaceLanguageModelType(string typeName)
        {
            if (!IsLanguageModel(typeName))
            {
                return typeName;
            }

            return typeName.Replace(nameof(LanguageModel), nameof(ContentLanguageModel));
        }
    }
}
