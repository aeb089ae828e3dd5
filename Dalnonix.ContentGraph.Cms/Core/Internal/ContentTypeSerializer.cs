/*
 * Turns CMS content types into a schema result. For each synchronisable content type, a throwaway
 * instance is built and serialized, and a callback turns the produced model into content-type
 * metadata with field names and type strings, where [X] marks a list and a trailing ! marks
 * required. Nested blocks and non-primitive value types found along the way are collected in a
 * per-run context and later emitted as custom property types, with a separate Search-suffixed
 * variant for those used by searchable fields. After the loop, a shared Content type, configured
 * interfaces and abstract types, and a SiteDefinition type are appended. The result is then
 * filtered and handed to a validator.
 */
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Configuration.Internal;
using Dalnonix.ContentGraph.Cms.Core;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;
using Dalnonix.ContentGraph.Cms.NetCore.Core;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using PropertyMetadata = Dalnonix.ContentGraph.Cms.Models.Internal.PropertyMetadata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.ContentApi.Core.Serialization.RichText;
using Microsoft.Extensions.Logging;
using Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Interfaces;
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    /// <summary>
    /// Holds only injected collaborators and options. All per-run state lives in a
    /// ContentTypeSerializationContext created inside each serialization call, so nothing carries
    /// from one run to the next through fields.
    /// </summary>
    public class ContentTypeSerializer : IContentTypeSerializer
    {
        /// <summary>
        /// Returns a new one-element array on every read. IsSearchableBaseField decides which base
        /// fields are searchable and does not read this property.
        /// </summary>
        [Obsolete("This is kept to avoid breaking change, do not change it, avoid using it.")]
        public static string[] SearchableBaseFields { get { return new string[] { "Name" }; } }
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
        /// Built once in the constructor from the query and Content Delivery options, and applied
        /// to every finished result before validation.
        /// </summary>
        private readonly ContentTypeFilter _contentTypeFilter;
        /// <summary>
        /// Every registered link is copied into each non-empty result.
        /// </summary>
        private readonly IEnumerable<IGraphLink> _graphLinks;
        /// <summary>
        /// The names of these properties, minus reserved names, become candidate fields of
        /// configured interface and abstract types.
        /// </summary>
        private readonly IEnumerable<IContentApiModelProperty> _graphCustomProperties;
        private readonly ConventionRepository _conventionRepository;
        private readonly ICustomPropertyTypeResolver _customPropertyTypeResolver;
        /// <summary>
        /// May yield no indexing-job context. Every warning call goes through ?., so warnings are
        /// dropped when no such context exists.
        /// </summary>
        private readonly IGraphSynchronizationContextAccessor _synchronizationContextAccessor;

        private readonly IContentTypeNameValidator _contentTypeNameValidator;
        /// <summary>
        /// Invoked once per public serialization call to obtain the validator that receives the
        /// final content types.
        /// </summary>
        private readonly ServiceAccessor<IContentTypesValidator> _contentTypesValidator;
        private readonly PropertyTransformer _propertyTransformer;
        private readonly ILogger<ContentTypeSerializer> _logger;
        /// <summary>
        /// Public constructor for container activation. It pulls four extra services from the
        /// provider with GetRequiredService, which throws if any of them is not registered, and
        /// forwards everything to the internal constructor.
        /// </summary>
        public ContentTypeSerializer(IServiceProvider serviceProvider,
            IDummyContentBuilder dummyContentBuilder,
            IContentSerializer contentSerializer,
            ILoggingSender loggingSender,
            ILanguagesResolver languagesResolver,
            IContentTypeLoader contentTypeLoader,
            IPropertyUtil propertyUtil,
            IIndexingEvaluator indexingEvaluator,
            ConventionRepository conventionRepository,
            IEnumerable<IGraphLink> graphLinks,
            IOptions<QueryOptions> queryOptions,
            ContentApiOptions contentApiOptions,
            IEnumerable<IContentApiModelProperty> graphCustomProps,
            PropertyTransformer propertyTransformer,
            ILogger<ContentTypeSerializer> logger) : this(dummyContentBuilder, contentSerializer, loggingSender, languagesResolver, contentTypeLoader, propertyUtil, indexingEvaluator, conventionRepository, graphLinks, queryOptions, contentApiOptions, graphCustomProps, propertyTransformer, logger, serviceProvider.GetRequiredService<ICustomPropertyTypeResolver>(), serviceProvider.GetRequiredService<IGraphSynchronizationContextAccessor>(), serviceProvider. GetRequiredService<IContentTypeNameValidator>(), serviceProvider.GetRequiredService<ServiceAccessor<IContentTypesValidator>>())
        {
        }

        /// <summary>
        /// Takes every dependency directly, so the four provider-resolved services can also be
        /// passed in explicitly.
        /// </summary>
        internal ContentTypeSerializer(IDummyContentBuilder dummyContentBuilder,
            IContentSerializer contentSerializer,
            ILoggingSender loggingSender,
            ILanguagesResolver languagesResolver,
            IContentTypeLoader contentTypeLoader,
            IPropertyUtil propertyUtil,
            IIndexingEvaluator indexingEvaluator,
            ConventionRepository conventionRepository,
            IEnumerable<IGraphLink> graphLinks,
            IOptions<QueryOptions> queryOptions,
            ContentApiOptions contentApiOptions,
            IEnumerable<IContentApiModelProperty> graphCustomProps,
            PropertyTransformer propertyTransformer,
            ILogger<ContentTypeSerializer> logger,
            ICustomPropertyTypeResolver customPropertyTypeResolver,
            IGraphSynchronizationContextAccessor synchronizationContextAccessor,
            IContentTypeNameValidator contentTypeNameValidator,
            ServiceAccessor<IContentTypesValidator> contentTypesValidator
            )
        {
            _languagesResolver = languagesResolver;
            _contentSerializer = contentSerializer;
            _loggingSender = loggingSender;
            _contentTypeLoader = contentTypeLoader;
            // The options value is read once here and kept; every later check of synchronization,
            // collision and required-marking settings reads this copy.
            _queryOptions = queryOptions.Value;
            _propertyUtil = propertyUtil;
            _indexingEvaluator = indexingEvaluator;
            _contentApiOptions = contentApiOptions;
            _dummyContentBuilder = dummyContentBuilder;
            _conventionRepository = conventionRepository;
            _graphLinks = graphLinks;
            _contentTypeFilter = new ContentTypeFilter(queryOptions.Value, _contentApiOptions);
            _graphCustomProperties = graphCustomProps;
            _customPropertyTypeResolver = customPropertyTypeResolver;
            _synchronizationContextAccessor = synchronizationContextAccessor;
            _contentTypeNameValidator = contentTypeNameValidator;
            _contentTypesValidator = contentTypesValidator;
            _propertyTransformer = propertyTransformer;
            _logger = logger;
        }

        [Obsolete("Use SerializeAllContentTypesAsync instead.")]
        public async Task<string> CreateJsonForContentTypesAsync(CancellationToken cancellationToken = default)
        {
            var serializeResult = await SerializeAllContentTypesAsync(cancellationToken);

            if(serializeResult == null)
            {
                return string.Empty;
            }
            return serializeResult.ToString();
        }

        public async Task<ContentTypeSerializeResult?> SerializeAllContentTypesAsync(CancellationToken cancellationToken = default)
        {
            // The validator is fetched per call and handed to the shared pipeline together with
            // every content type the loader returns.
            var validator = _contentTypesValidator.Invoke();

            return await CreateJsonListForContentTypesAndCustomPropertiesInternal(validator!, cancellationToken);
        }

        /// <summary>
        /// Serializes only the given content types. The Content, configured interface and abstract
        /// types, and SiteDefinition entries are still appended, and configured types can only take
        /// properties from types in this subset.
        /// </summary>
        public async Task<ContentTypeSerializeResult?> SerializeContentTypesAsync(IEnumerable<ContentType> contentTypes, CancellationToken cancellationToken = default)
        {
            var validator = _contentTypesValidator.Invoke();

            return await CreateJsonListForContentTypesAndCustomPropertiesInternal(contentTypes, validator!, cancellationToken);
        }

        [Obsolete("Use SerializeAllContentTypesAsync instead.")]
        public async Task<ContentTypeSerializeResult?> CreateJsonListForContentTypesAndCustomProperties(CancellationToken cancellationToken = default)
        {
            return await CreateJsonListForContentTypesAndCustomPropertiesInternal(_contentTypesValidator.Invoke()!, cancellationToken);
        }

        /// <summary>
        /// Single-type overload that wraps the type in a one-item list.
        /// </summary>
        internal async Task<ContentTypeSerializeResult?> CreateJsonListForContentTypesAndCustomPropertiesInternal(ContentType contentType, IContentTypesValidator validator, CancellationToken cancellationToken = default)
        {
            return await CreateJsonListForContentTypesAndCustomPropertiesInternal(new List<ContentType> { contentType }, validator, cancellationToken);
        }

        internal async Task<ContentTypeSerializeResult?> CreateJsonListForContentTypesAndCustomPropertiesInternal(IContentTypesValidator validator, CancellationToken cancellationToken = default)
        {
            // Loads the content type list with the loader's default arguments and delegates to the
            // list overload.
            var contentTypes = _contentTypeLoader.GetContentTypes();
            return await CreateJsonListForContentTypesAndCustomPropertiesInternal(contentTypes, validator, cancellationToken);
        }

        /// <summary>
        /// Runs synchronously and wraps its answer in a completed task. It returns null when
        /// synchronization is disabled or when none of the given types was serialized; otherwise it
        /// returns the filtered and validated result. An exception while serializing any one
        /// content type propagates and abandons the whole run.
        /// </summary>
        internal Task<ContentTypeSerializeResult?> CreateJsonListForContentTypesAndCustomPropertiesInternal(IEnumerable<ContentType> contentTypes, IContentTypesValidator validator, CancellationToken cancellationToken = default)
        {
            if(!_queryOptions.SynchronizationEnabled)
            {
                return Task.FromResult<ContentTypeSerializeResult?>(null);
            }

            // One context per run holds the result plus the caches of custom types and searchable
            // type names that every later step reads and extends. Blank language codes are dropped
            // from the language list.
            var serializationContext = new ContentTypeSerializationContext
            {
                Result =
                {
                    Languages = _languagesResolver.GetUsedLanguages().Where(l => !string.IsNullOrEmpty(l)).ToArray()
                }
            };
            var result = serializationContext.Result;
            
            foreach (var contentType in contentTypes)
            {
                // Cancellation is checked once per content type, before that type's work starts,
                // so a type that is already being serialized is finished.
                cancellationToken.ThrowIfCancellationRequested();
                // Types the evaluator rejects are skipped silently and leave no entry in the
                // result.
                if (_indexingEvaluator.CanSyncContentType(contentType))
                {
                    try
                    {
                        // A new DummyContentTypeContext is created for each content type and
                        // passed only to the dummy builder.
                        var context = new DummyContentTypeContext();
                        var dummy = _dummyContentBuilder.CreateDummy(contentType, context);

                        // The metadata is built inside the serializer callback so it sees the
                        // ContentApiModel that the serializer produced from the dummy. The
                        // callback also registers the metadata in the result, so the return value
                        // of CreateJsonContent is not used here.
                        _contentSerializer.CreateJsonContent(dummy,
                            contentApiModel =>
                            {
                                var contentTypeMetadata = CreateContentTypeMetadata(serializationContext, contentType, contentApiModel);
                                // Media, image and video types get an extra searchable String
                                // field named Content, in addition to their serialized properties.
                                if (contentType.Base == ContentTypeBase.Media || contentType.Base == ContentTypeBase.Image || contentType.Base == ContentTypeBase.Video)
                                {
                                    contentTypeMetadata.Properties.Add(new ContentTypePropertyMetadata("Content")
                                    {
                                        Searchable = true,
                                        Type = "String",
                                        HelpText = string.Empty
                                    });
                                }
                                // Runs after the media field is added, so every property of this
                                // type gets its Search and required suffixes. By this point the
                                // custom types cache already holds the types found while
                                // extracting this content type.
                                UpdateSearchableAndRequiredTypes(serializationContext, contentTypeMetadata.Properties);
                                result.ContentTypes.Add(contentType.Name, contentTypeMetadata);
                                return contentTypeMetadata;
                            });
                    }
                    catch (PropertyDataTypeNullException ex)
                    {
                        _logger.LogError(ex, "Failed to serialize for content type {ContentTypeName}. {Message}", contentType.Name, ex.Message);
                        _loggingSender.Send(LoggingType.Error, $"Failed to serialize for content type {contentType.Name}. {ex.Message}");
                        // we need to mark the contenttype as skipped
                        _synchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>()
                                                      ?.AddContentTypeWarning(contentType, GraphSynchronizationErrorType.Warning, $"Failed to serialize for content type");
                        throw;
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Failed to serialize for content type {ContentTypeName}. {Message}", contentType.Name, e.Message);
                        _loggingSender.Send(LoggingType.Error, $"Failed to serialize for content type {contentType.Name}. {e.Message}", e.StackTrace);
                        // we need to mark the contenttype as skipped

                        _synchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>()
                                                      ?.AddContentTypeWarning(contentType, GraphSynchronizationErrorType.Warning, $"Failed to serialize for content type");
                        throw;
                    }
                }
            }

            // Checked before any synthetic types are added. Without this check, a run with no
            // serializable types would still yield Content and SiteDefinition entries.
            if (!result.ContentTypes.Any())
            {
                return Task.FromResult<ContentTypeSerializeResult?>(null);
            }

            // Order matters here. Configured types reuse property metadata from the content types
            // already in the result, and the Content and SiteDefinition steps cache their custom
            // types before UpdateCustomPropertyTypeList emits definitions from that cache.
            AddIContentType(serializationContext);
            AddConfiguredInterfaceAndAbstractTypes(serializationContext);
            AddSiteDefinitionMetaData(serializationContext);
            UpdateCustomPropertyTypeList(serializationContext);

            foreach (var graphLink in _graphLinks)
            {
                result.GraphLinks.Add(graphLink);
            }
            // Sorting happens only after all custom types and links are in place.
            result.SortCustomTypes();
            // When field collision prevention is on, the result uses typed field names, and the
            // validator receives the negated value of the same option.
            result.UseTypedFieldNames = _queryOptions.PreventFieldCollision;

            // Filtering runs before validation, so the validator only sees the content types that
            // are left after filtering.
            _contentTypeFilter.Filter(result);

            foreach (var metadata in result.ContentTypes)
            {
                validator.AddContentType(metadata.Value);
            }
           
            validator.ValidateContentTypes(!_queryOptions.PreventFieldCollision);

            return Task.FromResult<ContentTypeSerializeResult?>(result);
        }

        /// <summary>
        /// Applies the single-property overload to each item, changing the metadata objects in
        /// place.
        /// </summary>
        private void UpdateSearchableAndRequiredTypes(ContentTypeSerializationContext serializationContext, IEnumerable<PropertyMetadata> properties)
        {
            foreach (var property in properties)
            {
                UpdateSearchableAndRequiredTypes(serializationContext, property);
            }
        }
        /// <summary>
        /// Rewrites a property's Type string in place. A searchable property whose bare type name
        /// is a cached custom type gets that name recorded as searchable and a Search suffix,
        /// placed inside the brackets for lists. Then, if required marking is enabled and the
        /// property is required, ! is added to the item and to the list. Example: a searchable,
        /// required [LinkItem] with LinkItem cached becomes [LinkItemSearch], then
        /// [LinkItemSearch!]!. A searchable String that is not in the cache stays String.
        /// </summary>
        private void UpdateSearchableAndRequiredTypes(ContentTypeSerializationContext serializationContext, PropertyMetadata property)
        {
            // Strips the list brackets, so [LinkItem] is looked up as LinkItem.
            string GetType(string type) => type.Replace("[", "").Replace("]", "");

            var typePropertyMetadata = property;
            if (typePropertyMetadata.Searchable)
            {
                var type = GetType(typePropertyMetadata.Type);
                if (serializationContext.CustomPropertyTypesCache.ContainsKey(type) &&
                    !serializationContext.SearchablePropertyTypesCache.Contains(type))
                {
                    // When moving from not searchable to searchable, make sure that
                    // type is added.
                    serializationContext.SearchablePropertyTypesCache.Add(type);
                }
                if (serializationContext.SearchablePropertyTypesCache.Contains(type))
                {
                    // Because the bare name is used for the lookup, a list type and a single type
                    // with the same item type share one searchable entry.
                    if (typePropertyMetadata.Type.Contains('['))
                    {
                        typePropertyMetadata.Type = typePropertyMetadata.Type.Replace("]", "Search]");
                    }
                    else
                    {
                        typePropertyMetadata.Type += "Search";
                    }
                }
            }

            // Required marking comes after the Search suffix so that ! ends the type name. Each
            // property must pass through here only once, since a second pass would append the
            // suffixes again.
            if (_queryOptions.MarkRequiredPropertiesToGraph && typePropertyMetadata.Required)
            {
                if (typePropertyMetadata.Type.Contains('['))
                {
                    typePropertyMetadata.Type = typePropertyMetadata.Type.Replace("]", "!]");
                }
                typePropertyMetadata.Type += "!";
            }
        }

        /// <summary>
        /// Adds one type per interface or abstract class that the convention repository includes.
        /// Interfaces get Abstract false and classes get Abstract true. Each type's ContentType
        /// list is Content followed by the included abstract types of that type, and its properties
        /// are copied from content types already in the result.
        /// </summary>
        private void AddConfiguredInterfaceAndAbstractTypes(ContentTypeSerializationContext serializationContext)
        {
            // Includes system content types, so their model classes can also match the configured
            // types.
            var loadedContentModelTypes = _contentTypeLoader.GetContentTypes().Select(x => x.ModelType);

            // The Select is lazy: each configured type's properties are computed while the loop
            // below enumerates it. Types added earlier in that loop are therefore already in the
            // dictionary being searched.
            var configuredTypes = _conventionRepository.GetIncludedInterfacesAndAbstractTypes().Select(type =>
            {
                return new ContentTypeMetadata
                {
                    Name = type.Name,
                    Description = type.Name,
                    DisplayName = type.Name,
                    Abstract = !type.IsInterface,
                    Base = string.Empty,
                    Properties = GetPropertyMetadata(loadedContentModelTypes, type, serializationContext.Result.ContentTypes),
                    ContentType = new[] { "Content" }.Concat(_conventionRepository.GetIncludedAbstractTypes(type).Select(t => t.Name))
                };
            });

            foreach (var configuredType in configuredTypes)
            {
                serializationContext.Result.ContentTypes.Add(configuredType.Name, configuredType);
            }
        }

        /// <summary>
        /// Collects candidate field names from four sources: the type's public instance properties,
        /// registered custom graph property names that are not reserved, the public properties of
        /// ContentApiModel, and the convention field paths for the type. A name is kept only if
        /// some serialized content type implementing this type has a property with that name.
        /// </summary>
        private List<ContentTypePropertyMetadata> GetPropertyMetadata(IEnumerable<Type> loadedContentModelTypes, Type type, IDictionary<string, ContentTypeMetadata> contentTypes)
        {
            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(x => x.Name);
            var customPropertyNames = _graphCustomProperties.Select(prop => prop.Name)
                .Where(propName => !Constants.ReservedNames.Contains(propName));

            var std = typeof(ContentApiModel).GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(x => x.Name);
            var conventionAdditionalFieldNames = _conventionRepository.GetFieldConventions(type)
                .SelectMany(t => t.GetAdditionalFieldPaths())
                .Select(fieldPath => fieldPath.FieldName);

            // ToHashSet removes duplicates, so a name present in two sources yields one candidate.
            // Candidates with no matching metadata come back null and are dropped.
            return properties.Concat(customPropertyNames).Concat(std).Concat(conventionAdditionalFieldNames).ToHashSet()
                .Select(propName => GetContentTypePropertyMeta(contentTypes, loadedContentModelTypes, type, propName))
                .Where(propMetaData => propMetaData != null).ToList();
        }

        /// <summary>
        /// Walks the result's content types in dictionary order. It returns the first property
        /// metadata with the given name from a type whose loaded model class, matched by class name
        /// to the dictionary key, is assignable to the target type. The same object is returned,
        /// not a copy, so its Type already carries any Search or ! suffix.
        /// </summary>
        private static ContentTypePropertyMetadata? GetContentTypePropertyMeta(IDictionary<string, ContentTypeMetadata> contentTypes, IEnumerable<Type> loadedContentModelTypes, Type type, string reflectedPropertyName)
        {
            foreach (var contentType in contentTypes)
            {

                // A content type with no loaded model class of the same name can never supply
                // properties here.
                var matchingType = loadedContentModelTypes.FirstOrDefault(x => x?.Name == contentType.Key);
                if (matchingType != null && type.IsAssignableFrom(matchingType))
                {
                    foreach (var property in contentType.Value.Properties)
                    {
                        if (reflectedPropertyName == property.Name)
                        {
                            return property;
                        }
                    }
                }
            }
            return null;
        }

        private void AddIContentType(ContentTypeSerializationContext serializationContext)
        {
            AddInterfaceType(serializationContext, "Content", "Content");
        }
        /// <summary>
        /// Creates an abstract, base-less type whose properties are the common Content fields. Only
        /// the name and display name vary per call.
        /// </summary>
        private void AddInterfaceType(ContentTypeSerializationContext serializationContext, string contentTypeName, string contentTypeDisplayName)
        {
            var iContentProperties = GetIContentProperties(serializationContext);

            var type = new ContentTypeMetadata()
            {
                Name = contentTypeName,
                DisplayName = contentTypeDisplayName,
                Description = string.Empty,
                Base = string.Empty,
                Abstract = true,
                Properties = iContentProperties
            };
            serializationContext.Result.ContentTypes.Add(type.Name, type);
        }

        /// <summary>
        /// Derives the common field set by letting every registered filter populate a bare
        /// ContentApiModel. It then extracts the model's top-level properties and whatever the
        /// filters put into its Properties dictionary.
        /// </summary>
        private List<ContentTypePropertyMetadata> GetIContentProperties(ContentTypeSerializationContext serializationContext)
        {
            // The two list properties are preset to empty lists, so the model has values to
            // inspect and the filters have lists to fill.
            var contentApiModel = new ContentApiModel
            {
                ContentType = new List<string>(),
                ExistingLanguages = new List<LanguageModel>()
            };

            // Run all filters to have them fill our dummy instance with all values that will be present.
            var converterContext = _contentSerializer.CreateConverterContext(null);
            foreach (var filter in _contentSerializer.ContentApiModelFilters)
            {
                filter.Filter(contentApiModel, converterContext);
            }

            var properties = ExtractBasicProperties(serializationContext, contentApiModel);
            // A new ContentType named Content is passed so that the inclusion, reserved-name and
            // property-definition checks have a type to run against and report on.
            properties.AddRange(ExtractExtendProperties(serializationContext, new ContentType { Name = "Content" }, contentApiModel));
            return properties;
        }

        /// <summary>
        /// Adds a SiteDefinition type built from the public properties of a new
        /// ContentGraphSiteDefinitionModel, plus a ContentRoots field typed ContentRootsModel. It
        /// has no base and an empty ContentType list, unlike real content types.
        /// </summary>
        private void AddSiteDefinitionMetaData(ContentTypeSerializationContext serializationContext)
        {
            var siteDefinitionModel = new ContentGraphSiteDefinitionModel();
            var properties = ExtractBasicProperties(serializationContext, siteDefinitionModel);
            properties.Add(new ContentTypePropertyMetadata("ContentRoots")
            {
                Type = "ContentRootsModel"
            });
            // Registered directly without a visited list, so custom types nested in
            // ContentRootsModel are recorded only as dependency names here. Because
            // AddTypeToCustomTypeList keeps the first entry per name, this definition takes
            // precedence over any later one named ContentRootsModel.
            AddCustomPropertyType(serializationContext, typeof(ContentRootsModel));

            var type = new ContentTypeMetadata()
            {
                Name = "SiteDefinition",
                DisplayName = "SiteDefinition",
                Description = string.Empty,
                Base = string.Empty,
                ContentType = new string[] { },
                Properties = properties
            };
            serializationContext.Result.ContentTypes.Add(type.Name, type);
        }

        /// <summary>
        /// Emits a definition for every cached custom type, then a second, Search-suffixed
        /// definition for each cached type recorded as searchable. The visited list is shared
        /// across one pass, so a nested type already expanded is not expanded again in that pass.
        /// The list is cleared before the Search pass so that pass walks the same nested types
        /// again.
        /// </summary>
        private void UpdateCustomPropertyTypeList(ContentTypeSerializationContext serializationContext)
        {
            var visitedTypes = new List<Type>();

            // AddCustomPropertyType only adds to Result.PropertyTypes and never to
            // CustomPropertyTypesCache, so the cache is not modified while it is being enumerated.
            foreach (var customPropType in serializationContext.CustomPropertyTypesCache)
            {
                // A top-level type that was already reached as a nested type is still passed in,
                // but AddTypeToCustomTypeList ignores the repeated name.
                visitedTypes.Add(customPropType.Value);       // Prevent infinite recursion by keeping track of visited types
                AddCustomPropertyType(serializationContext, customPropType.Value, visitedTypes);
            }

            visitedTypes.Clear();

            foreach (var customPropTypeSearchable in serializationContext.CustomPropertyTypesCache
                .Where(m => serializationContext.SearchablePropertyTypesCache.Contains(m.Key)))
            {
                visitedTypes.Add(customPropTypeSearchable.Value);       // Prevent infinite recursion by keeping track of visited types
                AddCustomPropertyType(serializationContext, customPropTypeSearchable.Value, visitedTypes, parentIsSearchable: true);
            }

        }

        /// <summary>
        /// Copies the name, display name, sort order, description and base from the CMS content
        /// type. ContentType always starts with Content, followed by the included abstract types of
        /// the model class. Basic properties come first, then the dynamic ones from the Properties
        /// dictionary.
        /// </summary>
        private ContentTypeMetadata CreateContentTypeMetadata(ContentTypeSerializationContext serializationContext, ContentType contentType, ContentApiModel contentApiModel)
        {
            var result = new ContentTypeMetadata();
            result.Name = contentType.Name;
            result.DisplayName = contentType.DisplayName;
            result.SortOrder = contentType.SortOrder;
            result.Description = contentType.Description;
            result.Base = contentType.Base.ToString();
            result.ContentType = new[] { "Content" }.Concat(_conventionRepository.GetIncludedAbstractTypes(contentType.ModelType).Select(t => t.Name));
            result.Properties.AddRange(ExtractBasicProperties(serializationContext, contentApiModel));
            result.Properties.AddRange(ExtractExtendProperties(serializationContext, contentType, contentApiModel));

            return result;
        }

        /// <summary>
        /// Reflects over the original type of the model and makes one metadata entry per property
        /// that IPropertyUtil does not ignore. The Properties member is named to ForEachProperty
        /// because its dictionary contents are handled by ExtractExtendProperties.
        /// </summary>
        private List<ContentTypePropertyMetadata> ExtractBasicProperties(ContentTypeSerializationContext serializationContext, object contentApiModel)
        {
            var result = new List<ContentTypePropertyMetadata>();
            ((Type)EPiServer.RuntimeModelExtensions.GetOriginalType(contentApiModel)).ForEachProperty(property =>
            {
                if (_propertyUtil.IsIgnored(property))
                {
                    return;
                }
                // A null value is replaced by an instance of the declared type where one can be
                // created, so a concrete runtime type can be inspected. If that still yields null,
                // the declared property type is used.
                var value = property.GetValue(contentApiModel);
                value ??= property.PropertyType.CreateInstance();
                var type = (Type)(value != null ? EPiServer.RuntimeModelExtensions.GetOriginalType(value) : null) ?? property.PropertyType;
                var contentTypeProperty = new ContentTypePropertyMetadata(property.Name, value, null!, null!, _propertyUtil);
                var dataTypeName = type.GetPropertyDataTypeName(_queryOptions);
                // Of these base fields only Name is searchable, compared case-sensitively.
                contentTypeProperty.Searchable = IsSearchableBaseField(property.Name);
                contentTypeProperty.Type = ReplaceLanguageModelType(dataTypeName);
                result.Add(contentTypeProperty);

                // Custom types are cached so that UpdateCustomPropertyTypeList later emits a
                // definition for them.
                if (IsCustomPropertyType(type))
                {
                    CacheCustomPropertyType(serializationContext, type);
                }
            }, new[] { nameof(ContentApiModel.Properties) });

            return result;
        }

        /// <summary>
        /// Builds metadata for each entry of the model's Properties dictionary that is not reserved
        /// and that conventions include. Blocks and block lists become named nested types. Other
        /// values are typed from their flattened or runtime type, and empty rich text properties
        /// are mapped to the configured rich text model.
        /// </summary>
        private List<ContentTypePropertyMetadata> ExtractExtendProperties(ContentTypeSerializationContext serializationContext, ContentType contentType, ContentApiModel contentApiModel)
        {
            var properties = new List<ContentTypePropertyMetadata>();

            foreach (var prop in ((IDictionary<string, object>)contentApiModel.Properties).Where(prop => IsPropertyIncluded(contentType, prop)))
            {
                // Reserved IContent field names are skipped with a logged warning and an
                // indexing-job warning, so they never appear as type-specific fields.
                if (IsReservedFieldName(prop.Key, contentType))
                {
                    continue;
                }

                var propertyDefinition = _propertyUtil.GetPropertyDefinition(contentType, prop.Key);
                var propertyModelValueType = GetPropertyModelValueType(prop.Value);
                var propertyMetaData = new ContentTypePropertyMetadata(prop.Key, prop.Value, propertyDefinition, contentType, _propertyUtil);

                // The list's nested type is named after its first item, so every item is treated
                // as that block type. The property is kept only if that block content type is
                // found and has a valid name.
                if (prop.Value is GenericListPropertyModel<BlockPropertyModel> blockList)
                {
                    // For blocks, deduce the block name from the first item in the list
                    var firstBlock = (BlockPropertyModel)blockList.Values[0];
                    var blockTypeName = GetBlockTypeName(serializationContext, contentType, prop.Key, blockList);
                    propertyMetaData.Type = $"[{blockTypeName}]";

                    // A skipped block property makes every field of its nested type
                    // non-searchable.
                    var blockSkipped = _propertyUtil.IsSkipped(contentType, prop.Key);

                    // The transformer context carries this property name as the path that nested
                    // field contexts build on when searchability is checked.
                    var parentContext = _propertyTransformer.CreateContext(parentContext: null!, PropertyContainerType.POCO, contentType, null!, prop.Key);

                    if (AddCustomBlockPropertyType(serializationContext, blockTypeName, firstBlock, blockSkipped, parentContext))
                    {
                        properties.Add(propertyMetaData);
                    }

                    continue;
                }

                if (prop.Value is BlockPropertyModel block)
                {
                    propertyMetaData.Type = GetBlockTypeName(serializationContext, contentType, prop.Key, block);
                    var blockSkipped = _propertyUtil.IsSkipped(contentType, prop.Key);

                    var parentContext = _propertyTransformer.CreateContext(parentContext: null!, PropertyContainerType.POCO, contentType, null!, prop.Key);
                    if (AddCustomBlockPropertyType(serializationContext, propertyMetaData.Type, block, blockSkipped, parentContext))
                    {
                        properties.Add(propertyMetaData);
                    }

                    continue;
                }

                // The flattened or resolved model type wins over the raw value type. Both are null
                // when the value is null.
                var type = propertyModelValueType ?? prop.Value?.GetType();

                if (type == null)
                {
                    // Type/value might be null if it is a property on a block within a block and the block model is
                    // recursive, the value will be null (perhaps block property of type string) in that case
                    // Check if a custom type could be resolved by property name
                    var customType = _customPropertyTypeResolver.ResolveCustomPropertyType(contentType, propertyDefinition?.Name);
                    type = customType?.RuntimeType;

                    if (IsCustomPropertyType(type))
                    {
                        CacheCustomPropertyType(serializationContext, type);
                    }
                }

                // don't cache standard ValueTypes
                var typeName = type.GetPropertyDataTypeName(_queryOptions);
                propertyMetaData.Type = ReplaceLanguageModelType(typeName);
                // Only propertyModelValueType is checked here. A type found through the resolver
                // above was already cached there, and a raw value type is not cached at this step.
                if (IsCustomPropertyType(propertyModelValueType))
                {
                    CacheCustomPropertyType(serializationContext, type);
                }

                try
                {
                    // The rich text mapping applies only when there is neither a value nor a model
                    // type and the definition is an XHTML string. With Mixed format the type
                    // becomes MixedHtmlModel, with Structured it becomes StructuredElementNode,
                    // and with any other format the type computed above stays.
                    if (propertyModelValueType == null && prop.Value == null)
                    {
                        if (propertyDefinition?.Type?.DefinitionType == typeof(PropertyXhtmlString))
                        {
                            // set type to MixedHtmlModel
                            if (_contentApiOptions.RichTextFormat == RichTextFormat.Mixed)
                            {
                                // The type is loaded by its full name from the assembly that
                                // contains ContentApiModel. If it cannot be found, a warning is
                                // recorded and the property keeps its earlier type.
                                var mixedHtmlModelType = Type.GetType($"EPiServer.ContentApi.Core.Serialization.RichText.MixedHtmlModel, {ContentApiCoreAssemblyName}");
                                if (mixedHtmlModelType == null)
                                {
                                    _logger.LogError("Can not identify the type for PropertyXhtmlString during content type serialization.");
                                    _synchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>()
                                                                  ?.AddContentTypeWarning(contentType, GraphSynchronizationErrorType.Warning, "Can not serialize Xhtml string property due to missing MixedHtmlModel type");
                                }
                                else
                                {
                                    CacheCustomPropertyType(serializationContext, mixedHtmlModelType);
                                    propertyMetaData.Type = "MixedHtmlModel";
                                }
                            }

                            if (_contentApiOptions.RichTextFormat == RichTextFormat.Structured)
                            {
                                // set type to StructuredElementNode
                                var structuredElementNode = Type.GetType($"EPiServer.ContentApi.Core.Serialization.RichText.StructuredElementNode, {ContentApiCoreAssemblyName}");
                                if (structuredElementNode == null)
                                {
                                    _logger.LogError("Can not identify the type for PropertyXhtmlString during content type serialization.");
                                    _synchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>()
                                                                  ?.AddContentTypeWarning(contentType, GraphSynchronizationErrorType.Warning, "Can not serialize Xhtml string property due to missing StructuredElementNode type");
                                }
                                else
                                {
                                    CacheCustomPropertyType(serializationContext, structuredElementNode);
                                    propertyMetaData.Type = "StructuredElementNode";
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Can not identify the type for PropertyXhtmlString during content type serialization.");
                    _synchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>()
                       ?.AddContentTypeWarning(contentType, GraphSynchronizationErrorType.Warning, "Can not identify the type for Xhtml string property.");
                }

                properties.Add(propertyMetaData);
            }

            return properties;
        }

        /// <summary>
        /// List overload: names the nested type after the first item, as the single-block overload
        /// would.
        /// </summary>
        private string GetBlockTypeName(ContentTypeSerializationContext serializationContext, ContentType contentType, string propertyName, GenericListPropertyModel<BlockPropertyModel> blockList)
        {
            var block = (BlockPropertyModel)blockList.Values[0];

            return GetBlockTypeName(serializationContext, contentType, propertyName, block);
        }

        /// <summary>
        /// Chooses which content type name prefixes the nested block type. By default this is the
        /// content type itself. If included abstract types of its model class have a property with
        /// this name, one of them is used instead, so a block property shared through inheritance
        /// maps to one nested type name. The prefix and the block's item type are combined by
        /// GetTypeName.
        /// </summary>
        private string GetBlockTypeName(ContentTypeSerializationContext serializationContext, ContentType contentType, string propertyName, BlockPropertyModel block)
        {
            var typeName = contentType.Name;

            // Check if any of the content types that this contentType inherits from have the target property
            // This happens when the ContentType has inherited properties, for example all content has the property Name
            var happenSoInheritsFromContentTypes = _conventionRepository.GetIncludedAbstractTypes(contentType.ModelType);
            // Property lists come from the per-run cache, so each abstract type is reflected at
            // most once per run.
            var inheritedTypesWithThisProperty = serializationContext.GetCachedTypePropertyInfos(happenSoInheritsFromContentTypes)
                .Where(t => t.Item2.Any(p => p.Name == propertyName));

            // The iterator is enumerated once here, which also fills the cache for these types.
            var types = inheritedTypesWithThisProperty as (Type, PropertyInfo[])[] ?? inheritedTypesWithThisProperty.ToArray();
            if (types.Length == 1)
            {
                typeName = types[0].Item1.Name;
            }
            else if (types.Length > 1)
            {
                // With several candidates, the class that declares the property on the first
                // candidate is preferred if it is itself one of the candidates.
                var targetProperty = types[0].Item2.First(p => p.Name == propertyName);
                var declaringType = targetProperty.DeclaringType;
                // A FirstOrDefault with no match yields a default tuple whose Item1 is null, which
                // is what the check below tests.
                var selectedType = types.FirstOrDefault(x => x.Item1 == declaringType).Item1;
                if (selectedType != null)
                {
                    typeName = selectedType.Name;
                }
                else
                {
                    // if property is not declared on any of the inheritted types
                    // select top most content type on the hierrarchy that have this property
                    var comparer = new TypeHierarchyComparer(contentType.ModelType);
                    typeName = types.OrderByDescending(x => x.Item1, comparer).First().Item1.Name;
                }
            }

            return _propertyUtil.GetTypeName(typeName, block.PropertyItemType);
        }

        /// <summary>
        /// Returns true, after logging and recording a warning, only for names in the IContent
        /// field list. Other names pass silently.
        /// </summary>
        private bool IsReservedFieldName(string fieldName, ContentType contentType)
        {
            if (!Constants.IContentFieldNames.Contains(fieldName))
            {
                return false;
            }

            _logger.LogWarning("'{FieldName}' in {ContentTypeName} is a reserved field name and was skipped. Use another name.", fieldName, contentType.Name);

            _synchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>()
                ?.AddContentTypeWarning(contentType, GraphSynchronizationErrorType.Warning, $"Property '{fieldName}' skipped since it's a reserved field name");

            return true;
        }

        /// <summary>
        /// A property is included only if its name is not reserved and the convention repository
        /// includes it for this content type.
        /// </summary>
        private bool IsPropertyIncluded(ContentType contentType, KeyValuePair<string, object> prop)
        {
            return !Constants.ReservedNames.Contains(prop.Key) && _conventionRepository.IsPropertyIncluded(contentType, prop.Key);
        }

        /// <summary>
        /// Reports a block property dropped because its block type was not found or its name failed
        /// validation. Both cases use the same unsupported-characters message.
        /// </summary>
        private void LogInvalidCustomBlockPropertyType(BlockPropertyModel blockPropertyModel, ContentType parrentContentType)
        {
            _logger.LogWarning("Block property '{PropertyName}' in content type {ParentContentType} skipped since its type name '{BlockContentTypeName}' contains unsupported characters. Content type names must follow the pattern ^[^0-9][a-zA-Z0-9]+\\z",
                blockPropertyModel.Name, parrentContentType.Name, blockPropertyModel.PropertyItemType);

            _synchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>()
                ?.AddContentTypeWarning(parrentContentType, GraphSynchronizationErrorType.Warning, $"Block property '{blockPropertyModel.Name}' skipped since its type name '{blockPropertyModel.PropertyItemType}' contains unsupported characters. Name must follow the pattern ^[^0-9][a-zA-Z0-9]+\\z");
        }

        /// <summary>
        /// Adds a type to the per-run cache, keyed by its simple name after stripping generic and
        /// array wrappers. Primitives, string and DateTime are never cached. The first type cached
        /// under a name is kept, so two types with the same simple name share one entry.
        /// </summary>
        private static void CacheCustomPropertyType(ContentTypeSerializationContext serializationContext, Type propertyType)
        {
            var type = propertyType.WithoutGenericNorArray();
            var isString = !IsCustomPropertyType(type) && type == typeof(string);
            var isDateTime = !IsCustomPropertyType(type) && type == typeof(DateTime);

            if (!serializationContext.CustomPropertyTypesCache.ContainsKey(type.Name) &&
                !type.IsPrimitive &&
                !isString &&
                !isDateTime)
            {
                serializationContext.CustomPropertyTypesCache.Add(type.Name, type);
            }
        }
        /// <summary>
        /// Emits the nested type definition for a block value. It returns false and emits nothing
        /// when the block content type is not found among all content types, system ones included,
        /// or when its name fails validation; callers then omit the property. Each included field
        /// starts as String, is searchable unless the parent block property is skipped or the field
        /// is not searchable in context, and is indexed unless it is skipped itself.
        /// </summary>
        private bool AddCustomBlockPropertyType(ContentTypeSerializationContext serializationContext, string blockPropertyTypeName, BlockPropertyModel block, bool isSkipped, PropertyTransformerContext parentContext)
        {
            // Extract block content type metadata since the properties on the json model dont have attributes (we have no way to decide, e.g. if its searchable or not by just exmaining the json model)
            var blockContentType = _contentTypeLoader.GetContentTypes().FirstOrDefault(t => t.Name == block.PropertyItemType);

            if (blockContentType == null || !_contentTypeNameValidator.IsContentTypeNameValid(block.PropertyItemType))
            {
                // Could not find ContentType for block property, cancelling.
                LogInvalidCustomBlockPropertyType(block, parentContext.ContentType);
                return false;
            }

            var propertyTypeMetadata = new PropertyTypeMetadata { Name = blockPropertyTypeName };
            // Dependencies hold nested block property names and the custom type names this type
            // relies on.
            var dependencies = new List<string>();

            foreach (var p in ((IDictionary<string, object>)block.Properties).Where(p => IsPropertyIncluded(blockContentType, p)))
            {
                var context = _propertyTransformer.CreateContext(parentContext, PropertyContainerType.POCO, blockContentType, propertyType: null!, propertyKey: p.Key);
                var propertyValueMetadata = new PropertyValueTypeMetadata
                {
                    Name = p.Key,
                    Type = "String",
                    Searchable = !isSkipped && _propertyUtil.IsSearchable(blockContentType, p.Key, context, propertyValue: null),
                    Index = !_propertyUtil.IsSkipped(blockContentType, p.Key)
                };

                var blockModel = p.Value as BlockPropertyModel;
                if (blockModel != null)
                {
                    // A nested block's type name combines the parent type name with the inner
                    // block's value type name, and the recursion carries the parent's skip flag
                    // down.
                    propertyValueMetadata.Type = _propertyUtil.GetTypeName(blockPropertyTypeName, blockModel.PropertyDataProperty.PropertyValueType.Name);
                    if (AddCustomBlockPropertyType(serializationContext, propertyValueMetadata.Type, blockModel, isSkipped, context))
                    {
                        propertyTypeMetadata.Properties.Add(propertyValueMetadata);
                        // For nested blocks, the nested block's type name is recorded as the
                        // dependency.
                        dependencies.Add(propertyValueMetadata.Type);
                    }

                    continue;
                }

                if (p.Value is GenericListPropertyModel<BlockPropertyModel> blockList)
                {
                    // For blocks, deduce the block name from the first item in the list
                    var blockValues = blockList.Value;
                    // An empty or null list cannot supply an item type, so the property is left
                    // out of the nested type.
                    if (blockValues is null || blockValues.Count == 0)
                    {
                        continue;
                    }

                    var firstBlock = blockList.Value[0];

                    var listItemTypeName = _propertyUtil.GetTypeName(blockPropertyTypeName, firstBlock.PropertyDataProperty.PropertyValueType.Name);
                    propertyValueMetadata.Type = $"[{listItemTypeName}]";
                    if (AddCustomBlockPropertyType(serializationContext, listItemTypeName, firstBlock, isSkipped, context))
                    {
                        propertyTypeMetadata.Properties.Add(propertyValueMetadata);
                        dependencies.Add(propertyValueMetadata.Type);
                    }
                    continue;
                }

                var type = GetPropertyModelValueType(p.Value);
                var typeName = ReplaceLanguageModelType(type!.GetPropertyDataTypeName(_queryOptions));

                // The entry is added before its Type is set. It is the same object, so the
                // assignment below shows in the list.
                propertyTypeMetadata.Properties.Add(propertyValueMetadata);
                propertyValueMetadata.Type = typeName;

                // Only custom value types are cached, listed as dependencies and given Search and
                // required suffixes; plain fields keep their type name.
                if (IsCustomPropertyType(type))
                {
                    CacheCustomPropertyType(serializationContext, type);
                    dependencies.Add(typeName);
                    UpdateSearchableAndRequiredTypes(serializationContext, propertyValueMetadata);
                }
            }

            AddTypeToCustomTypeList(serializationContext, blockPropertyTypeName, propertyTypeMetadata, dependencies);

            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsCustomPropertyType(Type propertyType)
        {
            return propertyType.IsSpecialType();
        }

        /// <summary>
        /// Emits a definition for a CLR value type by reflecting its properties. With
        /// parentIsSearchable, the type and its custom-typed fields get a Search suffix, and string
        /// and custom fields are marked searchable. Nested custom types are expanded recursively
        /// only when a visited list is given and does not yet contain them; they are listed as
        /// dependencies either way. Example: with parentIsSearchable and a field type name
        /// [LinkItem], the field becomes [LinkItemSearch] and LinkItemSearch is a dependency.
        /// </summary>
        private void AddCustomPropertyType(ContentTypeSerializationContext serializationContext, Type valueType, IList<Type>? visitedTypes = null, bool parentIsSearchable = false)
        {
            // Prevent adding interfaces as custom types, e.g. IContentApiModel.
            if (valueType.IsInterface)
            {
                return;
            }

            var searchableSuffix = parentIsSearchable ? "Search" : ""; // To make sure the custom types follow schema conventions, we need to add  Search to custom properties

            // Special case for language object.
            var type = IsLanguageModel(valueType.Name) ? typeof(ContentLanguageModel) : valueType;
            var propertyTypeMetadata = new PropertyTypeMetadata
            {
                Name = type.Name + searchableSuffix,
            };
            var dependencies = new List<string>();
            type.ForEachProperty(property =>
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

                var isAlreadySerializedType = IsCustomPropertyType(propertyType);
                // ContentApiModel counts as custom but is never expanded. Fields of that type
                // point at IContent instead, keeping the list brackets.
                var isContentApiModel = isAlreadySerializedType && propertyType == typeof(ContentApiModel);

                if (isAlreadySerializedType && !isContentApiModel)
                {
                    var typeWithoutGenericOrArray = property.PropertyType.WithoutGenericNorArray();
                    // With a null visited list the comparison is null == false, which is false, so
                    // no recursion happens. Visited entries are matched by full name.
                    if (visitedTypes?.Where(m => m.FullName == typeWithoutGenericOrArray.FullName).Any() == false)
                    {
                        visitedTypes.Add(typeWithoutGenericOrArray); // Prevent infinite recursion by keeping track of visited types
                        AddCustomPropertyType(serializationContext, typeWithoutGenericOrArray, visitedTypes, parentIsSearchable);
                    }

                    dependencies.Add(ReplaceLanguageModelType(typeWithoutGenericOrArray.Name) + searchableSuffix);
                }
                var propertyValueTypeName = isContentApiModel ? "IContent" : propertyType.GetPropertyDataTypeName(_queryOptions);
                propertyValueTypeName = ReplaceLanguageModelType(propertyValueTypeName);

                if (isContentApiModel)
                {
                    propertyValueTypeName = propertyValueTypeName.Contains(']') ? "[IContent]" : "IContent";
                }

                if (parentIsSearchable & isAlreadySerializedType && !isContentApiModel)
                {
                    // Add Search suffix for custom types only
                    if (propertyValueTypeName.Contains(']'))
                    {
                        propertyValueTypeName = propertyValueTypeName.Replace("]", "Search]");
                    }
                    else
                    {
                        propertyValueTypeName += "Search";
                    }
                }
                // String detection looks through generic and array wrappers, so lists of strings
                // count as strings for searchability.
                var isString = !isAlreadySerializedType && typeof(string).IsAssignableFrom(propertyType.WithoutGenericNorArray());
                propertyTypeMetadata.Properties.Add(new PropertyValueTypeMetadata { Name = property.Name, Type = propertyValueTypeName, Searchable = parentIsSearchable && (isAlreadySerializedType || isString) });
            },
                null!
            );
            AddTypeToCustomTypeList(serializationContext, propertyTypeMetadata.Name, propertyTypeMetadata, dependencies);
        }

        /// <summary>
        /// Adds a custom type only if no entry has that name yet, so the first definition
        /// registered under a name wins and later calls are ignored.
        /// </summary>
        private static void AddTypeToCustomTypeList(ContentTypeSerializationContext serializationContext, string name, PropertyTypeMetadata propertyTypeMetadata, IEnumerable<string> dependencies)
        {
            if (!serializationContext.Result.PropertyTypes.Select(x => x.Name).Contains(name))
            {
                serializationContext.Result.PropertyTypes.Add(new CustomPropertyTypeModel
                {
                    Name = name,
                    PropertyTypeMetadata = propertyTypeMetadata,
                    Dependencies = dependencies
                });
            }
        }

        /// <summary>
        /// Returns the type of the flattened value for flattenable models, otherwise the type
        /// resolved from the property model. Any exception is swallowed and yields whatever was
        /// found so far, possibly null.
        /// </summary>
        private static Type? GetPropertyModelValueType(object? propertyValue)
        {
            if (propertyValue == null)
            {
                return null;
            }

            Type? valueType = null;

            try
            {
                if (propertyValue is IFlattenableProperty prop)
                {
                    valueType = prop.Flatten()?.GetType();
                }

                valueType ??= propertyValue.GetType().ResolveOriginalTypeFromIPropertyModel();
            }
            catch { }

            return valueType;
        }

        /// <summary>
        /// Used only for the top-level model fields, making Name the sole searchable base field.
        /// </summary>
        private static bool IsSearchableBaseField(string fieldName)
        {
            return "Name".Equals(fieldName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Matches only the exact names LanguageModel and [LanguageModel].
        /// </summary>
        private static bool IsLanguageModel(string typeName)
        {
            return typeName == "LanguageModel" || typeName == "[LanguageModel]";
        }

        /// <summary>
        /// Example: [LanguageModel] becomes [ContentLanguageModel]. Anything else, including names
        /// that merely contain LanguageModel, is returned unchanged.
        /// </summary>
        private static string ReplaceLanguageModelType(string typeName)
        {
            if (!IsLanguageModel(typeName))
            {
                return typeName;
            }

            return typeName.Replace("LanguageModel", "ContentLanguageModel");
        }

        /// <summary>
        /// Assembly-qualified name used to load the rich text model types by name, when only the
        /// type name is known.
        /// </summary>
        private static readonly string ContentApiCoreAssemblyName = typeof(ContentApiModel).Assembly.FullName;

        /// <summary>
        /// Per-run state shared by all steps: the result, a name-keyed cache of custom CLR types to
        /// emit, the names of custom types used searchably, and the reflected property lists of
        /// abstract types.
        /// </summary>
        private sealed class ContentTypeSerializationContext
        {
            /// <summary>
            /// Lazy iterator: a type's properties are reflected and cached only when the sequence
            /// reaches it. GetProperties here returns public instance and static properties.
            /// </summary>
            public IEnumerable<(Type, PropertyInfo[])> GetCachedTypePropertyInfos(IEnumerable<Type> types)
            {
                foreach (var type in types)
                {
                    if (TypePropertyCache.TryGetValue(type, out var cachedProperties))
                    {
                        yield return (type, cachedProperties);
                    }
                    else
                    {
                        var properties = type.GetProperties();
                        TypePropertyCache[type] = properties;
                        yield return (type, properties);
                    }
                }
            }

            public ContentTypeSerializeResult Result { get; } = new ContentTypeSerializeResult();

            public Dictionary<string, Type> CustomPropertyTypesCache { get; } = new Dictionary<string, Type>();

            /// <summary>
            /// Every add is preceded by a Contains check, so the list holds each name at most once.
            /// </summary>
            public List<string> SearchablePropertyTypesCache { get; } = new List<string>();

            public Dictionary<Type, PropertyInfo[]> TypePropertyCache { get; set; } = new Dictionary<Type, PropertyInfo[]>();
        }
    }
}
