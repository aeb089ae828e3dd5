/*
 * Builds a JSON description of every CMS content type and the custom value types its properties
 * use. For each content type, a dummy instance is serialized, and a callback turns the resulting
 * API model into ContentTypeMetadata: a property list with type names, searchability and editor
 * metadata. Meanwhile, nested "special" value types are collected in a cache keyed by name, and
 * block properties are registered as custom property types. After the loop, an abstract "Content"
 * type and a "SiteDefinition" type are appended, each cached special type is expanded (plus a
 * "Search" variant for searchable ones), and custom types are reordered so that dependencies come
 * before the types using them. CreateJsonForContentTypes wraps all of this, with the site
 * languages, into one JSON object string.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.SpecializedProperties;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Api.Contracts.Resolvers;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Models;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Interfaces;
using Dalnonix.Query.Base;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Dalnonix.ContentGraph.Cms.Core
{
    public class ContentTypeSerializer : IContentTypeSerializer
    {
        private readonly IContentSerializer _contentSerializer;
        private readonly IContentRepository _contentRepository;
        private readonly ISiteLanguagesLoader _siteLanguagesLoader;
        private readonly IUnsupportedTypeRepository _unsupportedTypeRepository;
        private readonly IOptions<QueryOptions> _queryOptions;
        private readonly IContentTypeLoader _contentTypeLoader;
        private readonly Lazy<ContentReference> _startPageMasterLanguageContentLink;
        private readonly ILoggingSender _loggingSender;
        /// <summary>
        /// Static, so one logger is shared by all instances.
        /// </summary>
        protected static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentTypeSerializer));

        /// <summary>
        /// Only "Name" among the reflected model properties is marked searchable. A new array is
        /// built on each access, so callers cannot change the shared list.
        /// </summary>
        public static string[] SearchableBaseFields => new[] { "Name" };

        /// <summary>
        /// Skipped both when reflecting CLR properties (IsIgnored) and when reading the Properties
        /// dictionary of content and block models.
        /// </summary>
        private readonly string[] _reservedNames = new[]
        {
            "__typename",
            "RolesWithReadAccess",
            "UsersWithReadAccess",
            "_rbac"
        };

        /// <summary>
        /// With this constructor every dependency field stays null, so the serialization methods
        /// need the injecting constructor.
        /// </summary>
        public ContentTypeSerializer()
        {
        }

        public ContentTypeSerializer(
            IContentSerializer contentSerializer,
            ILoggingSender loggingSender, 
            IContentRepository contentRepository,
            ISiteLanguagesLoader siteLanguagesLoader,
            IContentTypeLoader contentTypeLoader,
            IUnsupportedTypeRepository unsupportedTypeRepository,
            IOptions<QueryOptions> queryOptions)
        {
            _contentSerializer = contentSerializer;
            _loggingSender = loggingSender;
            _contentRepository = contentRepository;
            _siteLanguagesLoader = siteLanguagesLoader;
            _contentTypeLoader = contentTypeLoader;
            _unsupportedTypeRepository = unsupportedTypeRepository;
            _queryOptions = queryOptions;

            // Deferred until CreateDummyContent first runs. It uses the last child page of the
            // root in invariant culture as the parent for default content. Last() throws
            // InvalidOperationException if the root has no children.
            _startPageMasterLanguageContentLink = new Lazy<ContentReference>(() => _contentRepository.GetChildren<PageData>(ContentReference.RootPage, CultureInfo.InvariantCulture).Last().ContentLink);
        }

        /// <summary>
        /// Returns an empty string only when the list method returns null, which happens when no
        /// content type could be serialized.
        /// </summary>
        public string CreateJsonForContentTypes()
        {
            var contentTypeList = CreateJsonListForContentTypesAndCustomProperties();

            if (contentTypeList == null)
            {
                return string.Empty;
            }

            // Each entry's Value is the JSON stored under a content type name. Output looks like
            // {"languages":["en","sv"],"contentTypes":[...],"propertyTypes":[...]}. Language codes
            // are spliced in between quotes without escaping.
            var contentTypeJsons = contentTypeList.ContentTypeJsons.ToArray();

            // Content Type and Custom Property Types need to put into a wrapper object with the data being sent
            return "{\"languages\":[\"" + string.Join("\",\"", contentTypeList.Languages) + "\"],\"contentTypes\":[" +
                   string.Join(",", contentTypeJsons.Select(o => o.Value)) +
                   "],\"propertyTypes\":[" + string.Join(",", contentTypeList.CustomPropertyTypeJsons.Select(o => o.Json)) +"]}";
        }

        /// <summary>
        /// Returns an empty result when synchronization is disabled, null when every content type
        /// failed, and otherwise the full result. The post-loop steps are ordered: the Content and
        /// SiteDefinition passes can add more special types to the cache before
        /// UpdateCustomTypeList expands them, and sorting runs only after all custom types are
        /// registered.
        /// </summary>
        public ContentTypeSerializeResult CreateJsonListForContentTypesAndCustomProperties()
        {
            if(!_queryOptions.Value.SynchronizationEnabled)
            {
                return new ContentTypeSerializeResult();
            }

            var contentTypeSerializeResult = new ContentTypeSerializeResult();
            // Keyed by the simple, non-generic type name and shared across all content types, so
            // each special type is expanded once per run.
            var specialTypesCache = new Dictionary<string, Type>();
            // Names of special types referenced by at least one searchable property. These later
            // get a "Search" variant.
            var searchableTypesCache = new List<string>();

            var contentTypes = _contentTypeLoader.GetContentTypes(true);

            foreach (var contentType in contentTypes)
            {
                // A failure in one content type is logged and that type is skipped; the loop
                // carries on with the rest.
                try
                {
                    var instance = CreateDummyContent(contentType);

                    // The callback receives the API model built from the dummy instance and
                    // returns the metadata object. The resulting JSON is stored under the content
                    // type name.
                    var jsonBase =
                        _contentSerializer.CreateJsonContent(instance, contentApiModel =>
                        {

                            var source = CreateContentTypeMetadata(contentType, contentApiModel, specialTypesCache, contentTypeSerializeResult);
                            // Media, image and video types get an extra searchable String property
                            // "Content" at field order 0, which does not come from the model's own
                            // properties.
                            if (contentType.Base == ContentTypeBase.Media || contentType.Base == ContentTypeBase.Image || contentType.Base == ContentTypeBase.Video)
                            {
                                source.Properties.Add(new ContentTypePropertyMetadata
                                {
                                    Name = "Content",
                                    Searchable = true,
                                    DefaultValue = string.Empty,
                                    Type = "String",
                                    FieldOrder = 0,
                                    HelpText = string.Empty,
                                    Tab = string.Empty
                                });

                            }
                            // Runs per content type, so a special type first seen as searchable
                            // here also renames later searchable properties of that type.
                            UpdateSearchableTypes(source.Properties, searchableTypesCache, specialTypesCache);

                            return source;
                        }, false);

                    contentTypeSerializeResult.ContentTypeJsons.Add(contentType.Name, jsonBase);
                }
                catch (Exception e)
                {
                    var exceptionMessage = $"Serialize content type. Exception: {e.Message}";
                    _logger.Error(exceptionMessage);
                    // Logged locally as an error but sent to the admin channel at Information
                    // level.
                    _loggingSender.Send(LoggingType.Admin, exceptionMessage ?? "", e.StackTrace, LoggingLevel.Information);
                }
            }
            // The caller maps null to an empty string, so synthetic types are never emitted
            // without at least one real type.
            if (!contentTypeSerializeResult.ContentTypeJsons.Any())
            {
                return null;
            }

            AddIContentPropertiesToContentTypeMetaData(contentTypeSerializeResult, specialTypesCache);
            AddSiteDefinitionMetaData(contentTypeSerializeResult, specialTypesCache);
            UpdateCustomTypeList(specialTypesCache, searchableTypesCache, contentTypeSerializeResult);

            // Sorting must follow all registrations because it reorders by names listed in each
            // entry's Dependencies.
            var customProperties = SortCustomTypes(contentTypeSerializeResult.CustomPropertyTypeJsons);
            contentTypeSerializeResult.SetCustomPropertyTypeJsons(customProperties);

            contentTypeSerializeResult.Languages = _siteLanguagesLoader.GetSiteLanguages();

            return contentTypeSerializeResult;
        }

        /// <summary>
        /// Example: a searchable property of type "[LinkItem]" whose "LinkItem" is in the special
        /// cache adds "LinkItem" to the searchable cache and becomes "[LinkItemSearch]". A plain
        /// "LinkItem" becomes "LinkItemSearch". Non-searchable properties keep their type even if
        /// it is in the searchable cache.
        /// </summary>
        private void UpdateSearchableTypes(List<ContentTypePropertyMetadata> properties, List<string> searchableTypesCache,  Dictionary<string, Type> specialTypesCache)
        {
            // Strips list brackets so "[X]" and "X" are matched against the caches by the same
            // key.
            Func<string, string> getType = type => type.Replace("[", "").Replace("]", "");

            // Identify the any new types that need to be modified so full text search will work
            var searchableTypes = properties.Where(
                    m => m.Searchable &&
                         specialTypesCache.ContainsKey(getType(m.Type)) &&
                         !searchableTypesCache.Contains(getType(m.Type)))
                .Select(m => getType(m.Type));

            searchableTypesCache.AddRange(searchableTypes);
            properties.ForEach(item =>
            {
                if (item.Searchable && searchableTypesCache.Contains(getType(item.Type)))
                {
                    if (item.Type.Contains("["))
                    {
                        item.Type = item.Type.Replace("]", "Search]");
                    }
                    else
                    {
                        item.Type = item.Type + "Search";
                    }
                }
            });

        }

        /// <summary>
        /// Builds the abstract "Content" type from an empty ContentApiModel after running every
        /// registered model filter on it, so properties added by filters are included. The stub
        /// ContentType has no matching property definitions, so editor metadata falls back to
        /// defaults, and any block types are prefixed "Content".
        /// </summary>
        private void AddIContentPropertiesToContentTypeMetaData(ContentTypeSerializeResult contentTypeSerializeResult, Dictionary<string, Type> specialTypesCache)
        {
            var instance = new ContentApiModel
            {
                ContentType = new List<string>(),
                ExistingLanguages = new List<LanguageModel>()
            };
            var context = _contentSerializer.CreateConverterContext(null, true);

            foreach (var filter in _contentSerializer.ContentApiModelFilters)
            {
                filter.Filter(instance, context);
            }

            var properties = ExtractBasicProperties(instance, specialTypesCache);
            properties.AddRange(ExtractExtendProperties(new ContentType { Name="Content" }, instance, specialTypesCache, contentTypeSerializeResult));


            var contentTypeMetadata = new ContentTypeMetadata
            {
                Name = "Content",
                DisplayName = "Content",
                Description = string.Empty,
                Base = string.Empty,
                Abstract = true,
                Properties = properties,
            };

            var jsonBase = _contentSerializer.SerializeContent(contentTypeMetadata);
            contentTypeSerializeResult.ContentTypeJsons.Add(contentTypeMetadata.Name, jsonBase);
        }

        /// <summary>
        /// SiteDefinition is not abstract and lists no parent content types, unlike the real types,
        /// which list "Content".
        /// </summary>
        private void AddSiteDefinitionMetaData(ContentTypeSerializeResult contentTypeSerializeResult, Dictionary<string, Type> specialTypesCache)
        {
            var siteDefinitionModel = new ContentGraphSiteDefinitionModel();

            var properties = ExtractBasicProperties(siteDefinitionModel, specialTypesCache);
            properties.Add(new ContentTypePropertyMetadata
            {
                Name = "ContentRoots",
                Type = "ContentRootsModel"
            });

            // Called without a visited list, so nested special types of ContentRootsModel are
            // recorded as dependencies but not expanded here.
            AddSpecialValueType(typeof(ContentRootsModel), contentTypeSerializeResult);

            var contentTypeMetadata = new ContentTypeMetadata
            {
                Name = "SiteDefinition",
                DisplayName = "SiteDefinition",
                Description = string.Empty,
                Base = string.Empty,
                ContentType = new string[] { },
                Properties = properties,
            };

            var jsonBase = _contentSerializer.SerializeContent(contentTypeMetadata);
            contentTypeSerializeResult.ContentTypeJsons.Add(contentTypeMetadata.Name, jsonBase);
        }

        /// <summary>
        /// The first pass seeds visitedTypes with each cached type before expanding it, so
        /// recursion does not re-enter it. The list stays shared across iterations, so a type
        /// already expanded as a nested type is not expanded again. The second pass starts from a
        /// cleared list and passes parentIsSearchable, so each searchable type and its nested
        /// special types get "Search" variants.
        /// </summary>
        private void UpdateCustomTypeList(Dictionary<string, Type> specialTypes, List<string> searchableTypesCache, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            var visitedTypes = new List<Type>();

            foreach (var cachedSpecialType in specialTypes)
            {
                visitedTypes.Add(cachedSpecialType.Value);

                AddSpecialValueType(cachedSpecialType.Value, contentTypeSerializeResult, visitedTypes);
            }

            visitedTypes.Clear();

            foreach (var searchableSpecialType in specialTypes.Where(m => searchableTypesCache.Contains(m.Key)))
            {
                visitedTypes.Add(searchableSpecialType.Value);

                AddSpecialValueType(searchableSpecialType.Value, contentTypeSerializeResult, visitedTypes, true);
            }
        }

        /// <summary>
        /// Creates a default instance of the content type under the start page. It then gives every
        /// supported, writable property a freshly created value so the serializer emits every
        /// property. Block-typed properties are filled recursively through CreateBlockInstance.
        /// </summary>
        private IContent CreateDummyContent(ContentType contentType)
        {
            var contentSource = _contentRepository.GetDefault<IContent>(_startPageMasterLanguageContentLink.Value, contentType.ID);

            // Work around for passing verification on import step. Fixed by setting a new ContentLink id (not 0).
            contentSource.ContentLink = new ContentReference(1);
            // A fixed name gives the dummy a non-empty Name value.
            contentSource.Name = "dummy";

            contentSource.GetOriginalType().ForEachProperty(property =>
            {
                if (IsIgnored(property))
                {
                    return;
                }

                GetPropertyDefinition(contentType, property.Name);

                object propertyValue = typeof(BlockData).IsAssignableFrom(property.PropertyType)
                    ? CreateBlockInstance((BlockData)property.GetValue(contentSource))
                    : property.PropertyType.CreateInstance();

                if (propertyValue != null)
                {
                    // A PropertyData that reports IsNull is not assigned, leaving the default
                    // value in place.
                    if (typeof(PropertyData).IsAssignableFrom(propertyValue.GetType()) && ((PropertyData)propertyValue).IsNull)
                    {
                        return;
                    }
                    // Looked up on the runtime type because the property being visited comes from
                    // GetOriginalType. Read-only properties are skipped.
                    var contentProperty = contentSource.GetType().GetProperty(property.Name);
                    if (contentProperty.SetMethod != null)
                    {
                        contentProperty.SetValue(contentSource, propertyValue);
                    }
                }
            }, "property", "ContentLink", "PageLink", "Name", "ContentTypeID", "PageTypeID");

            return contentSource;
        }

        /// <summary>
        /// Every real content type lists "Content" as its parent, linking it to the abstract type
        /// added after the loop. Reflected model properties come first, then the type-specific ones
        /// from the Properties dictionary.
        /// </summary>
        private ContentTypeMetadata CreateContentTypeMetadata(ContentType contentType, ContentApiModel contentApiModel, Dictionary<string, Type> specialTypesCache, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            var metadata = new ContentTypeMetadata
            {
                Name = contentType.Name,
                DisplayName = contentType.DisplayName,
                SortOrder = contentType.SortOrder,
                Description = contentType.Description,
                Base = contentType.Base.ToString(),
                ContentType = new[] { "Content" },
            };

            metadata.Properties.AddRange(ExtractBasicProperties(contentApiModel, specialTypesCache));
            metadata.Properties.AddRange(ExtractExtendProperties(contentType, contentApiModel, specialTypesCache, contentTypeSerializeResult));

            return metadata;
        }

        /// <summary>
        /// The type of each property comes from its current value if set, else from a created
        /// instance, else from the declared type, so a runtime subtype wins over the declaration.
        /// No property definition is used, so editor metadata takes defaults.
        /// </summary>
        private List<ContentTypePropertyMetadata> ExtractBasicProperties(object contentApiModel, Dictionary<string, Type> specialTypesCache)
        {
            var result = new List<ContentTypePropertyMetadata>();

            contentApiModel.GetOriginalType().ForEachProperty(property =>
            {
                if (IsIgnored(property))
                {
                    return;
                }

                var propertyValue = property.GetValue(contentApiModel) ?? property.PropertyType.CreateInstance();
                var propertyType = propertyValue?.GetOriginalType() ?? property.PropertyType;
                var propertyMetadata = GetPropertyMetadata(property.Name, null);
                var typeString = propertyType.GetPropertyDataTypeName();
                propertyMetadata.Searchable = IsSearchableBaseField(property.Name);
                propertyMetadata.Type = ReplaceLanguageModelType(typeString);

                result.Add(propertyMetadata);

                if (propertyType.IsSpecialType())
                {
                    CacheSpecialType(propertyType, specialTypesCache);
                }
            }, "Properties");

            return result;
        }

        /// <summary>
        /// Reads the model's Properties dictionary, minus reserved names, and looks up a matching
        /// property definition for editor metadata.
        /// </summary>
        private List<ContentTypePropertyMetadata> ExtractExtendProperties(ContentType contentType, ContentApiModel contentApiModel, Dictionary<string, Type> specialTypesCache, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            var result = new List<ContentTypePropertyMetadata>();

            foreach (var property in contentApiModel.Properties.Where(x => !_reservedNames.Contains(x.Key)))
            {
                var propertyDefinition = GetPropertyDefinition(contentType, property.Key);

                var propertyModelValueType = GetPropertyModelValueType(property.Value);

                var propertyMetaData = GetPropertyMetadata(property.Key, propertyDefinition);

                // Block names are prefixed with the content type: a "TeaserBlock" on "ArticlePage"
                // becomes "ArticlePageTeaserBlock", so the same block under two content types
                // yields two custom types.
                if (property.Value is BlockPropertyModel blockPropertyModel)
                {
                    propertyMetaData.Type = contentType.Name + blockPropertyModel.PropertyDataProperty.PropertyValueType.Name;

                    AddBlockType(propertyMetaData.Type, blockPropertyModel, specialTypesCache, contentTypeSerializeResult);
                }
                else
                {
                    propertyMetaData.Type = (propertyModelValueType ?? property.Value?.GetType()).GetPropertyDataTypeName();

                    // Uses the model's value type when it can be resolved, otherwise the runtime
                    // type of the model object itself.
                    var typeString = (propertyModelValueType ?? property.Value?.GetType()).GetPropertyDataTypeName();
                    propertyMetaData.Type = ReplaceLanguageModelType(typeString);

                    // Only a resolved model value type is cached; the fallback runtime type never
                    // is.
                    if (propertyModelValueType.IsSpecialType())
                    {
                        CacheSpecialType(propertyModelValueType, specialTypesCache);
                    }
                }

                result.Add(propertyMetaData);
            }

            return result;
        }

        /// <summary>
        /// With a null definition: empty strings for default value, help text and tab, field order
        /// 0, and not searchable.
        /// </summary>
        private static ContentTypePropertyMetadata GetPropertyMetadata(string propertyName, PropertyDefinition propertyDefinition)
        {
            return new ContentTypePropertyMetadata
            {
                Name = propertyName,
                DefaultValue = propertyDefinition?.DefaultValue ?? string.Empty,
                FieldOrder = propertyDefinition?.FieldOrder ?? 0,
                HelpText = propertyDefinition?.HelpText ?? string.Empty,
                Searchable = propertyDefinition?.Searchable ?? false,
                Tab = propertyDefinition?.Tab?.Name ?? string.Empty,
            };
        }

        /// <summary>
        /// The first type seen with a given simple name wins, so two types sharing a name in
        /// different namespaces collapse to one entry.
        /// </summary>
        private void CacheSpecialType(Type propertyType, Dictionary<string, Type> specialTypesCache)
        {
            var withoutGenericType = propertyType.WithoutGeneric();

            if (!specialTypesCache.ContainsKey(withoutGenericType.Name))
            {
                specialTypesCache.Add(withoutGenericType.Name, withoutGenericType);
            }
        }

        /// <summary>
        /// Each block property defaults to "String" (typeof(string).Name). Nested blocks extend the
        /// parent name, e.g. "ArticlePageTeaserBlock" + "LinkBlock". Nested block names and special
        /// types are recorded as dependencies so sorting places them first.
        /// </summary>
        private void AddBlockType(string name, BlockPropertyModel block, Dictionary<string, Type> specialTypesCache, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            var metaData = new PropertyTypeMetadata
            {
                Name = name,
            };

            var dependencies = new List<string>();

            foreach (var property in block.Properties.Where(x => !_reservedNames.Contains(x.Key)))
            {
                var propertyValueTypeMetadata = new PropertyValueTypeMetadata
                {
                    Name = property.Key,
                    Type = typeof(string).Name
                };

                if (property.Value is BlockPropertyModel blockPropertyModel)
                {
                    propertyValueTypeMetadata.Type = name + blockPropertyModel.PropertyDataProperty.PropertyValueType.Name;
                    metaData.Properties.Add(propertyValueTypeMetadata);
                    dependencies.Add(propertyValueTypeMetadata.Type);

                    AddBlockType(propertyValueTypeMetadata.Type, blockPropertyModel, specialTypesCache, contentTypeSerializeResult);
                }
                else
                {
                    var propertyModelValueType = GetPropertyModelValueType(property.Value);
                    var typeString = propertyModelValueType.GetPropertyDataTypeName();
                    var typeValue = ReplaceLanguageModelType(typeString);
                    // The metadata object is already in the list; assigning Type afterwards still
                    // updates that same entry.
                    metaData.Properties.Add(propertyValueTypeMetadata);
                    propertyValueTypeMetadata.Type = typeValue;

                    if (propertyModelValueType.IsSpecialType())
                    {
                        CacheSpecialType(propertyModelValueType, specialTypesCache);
                        dependencies.Add(typeValue);
                    }
                }
            }

            AddTypeToCustomTypeList(name, metaData, dependencies, contentTypeSerializeResult);
        }

        /// <summary>
        /// Emits one custom type from the public properties of a CLR type, with "Search" appended
        /// to its name when parentIsSearchable is set. LanguageModel is emitted as
        /// ContentLanguageModel.
        /// </summary>
        private void AddSpecialValueType(Type valueType, ContentTypeSerializeResult contentTypeSerializeResult, IList<Type> visitedTypes = null, bool parentIsSearchable = false)
        {
            var searchableSuffix = parentIsSearchable ? "Search" : "";
            var type = IsLanguageModel(valueType.Name) ? typeof(ContentLanguageModel) : valueType;
            var propertyTypeMetadata = new PropertyTypeMetadata { Name = type.Name + searchableSuffix };
            var dependencies = new List<string>();

            type.ForEachProperty(property =>
            {
                if (IsIgnored(property))
                {
                    return;
                }

                // EPiServer 10 has both block property and content properties (we want to flatten/ignore the latter).
                var propertyType = property.PropertyType;

                var isContentApiModelProperty = propertyType.IsSpecialType();
                // A property declared exactly as ContentApiModel is treated as a reference to
                // IContent rather than expanded as a value type.
                var isContentModelProperty = isContentApiModelProperty && propertyType == typeof(ContentApiModel);

                if (isContentApiModelProperty && !isContentModelProperty)
                {
                    var specialType = property.PropertyType.WithoutGeneric();

                    // With a null visited list, the comparison is null == false, which is false,
                    // so recursion happens only when a list is supplied and no visited type has
                    // the same FullName.
                    if (visitedTypes?.Where(m => m.FullName == specialType.FullName).Any() == false)
                    {
                        visitedTypes.Add(specialType);

                        AddSpecialValueType(specialType, contentTypeSerializeResult, visitedTypes, parentIsSearchable);
                    }

                    // Recorded even when the type was already visited, so ordering still sees the
                    // dependency.
                    dependencies.Add(ReplaceLanguageModelType(specialType.Name) + searchableSuffix);
                }

                var type = isContentModelProperty ? "IContent" : propertyType.GetPropertyDataTypeName();

                type = ReplaceLanguageModelType(type);

                if (isContentModelProperty)
                {
                    // Should point to a graph item and not the IContent interface.
                    type = type.Contains("]") ? "[IContent]" : "IContent";
                }

                // Nested special types get the same "Search" suffix as their parent, inside the
                // brackets for lists.
                if (parentIsSearchable && isContentApiModelProperty && !isContentModelProperty)
                {
                    if (type.Contains("]"))
                    {
                        type = type.Replace("]", "Search]");
                    }
                    else
                    {
                        type = type + "Search";
                    }
                }

                // Strings (after WithoutGeneric) count as searchable text in a searchable parent;
                // other primitive-like types never do.
                var isImplicitSearchableProperty = !isContentApiModelProperty && typeof(string).IsAssignableFrom(propertyType.WithoutGeneric());

                propertyTypeMetadata.Properties.Add(new PropertyValueTypeMetadata
                {
                    Name = property.Name,
                    Type = type,
                    Searchable = parentIsSearchable && (isContentApiModelProperty || isImplicitSearchableProperty),
                });
            });

            AddTypeToCustomTypeList(propertyTypeMetadata.Name, propertyTypeMetadata, dependencies, contentTypeSerializeResult);
        }

        /// <summary>
        /// The first registration of a name wins. A later one is dropped along with its
        /// dependencies, although its JSON is still serialized first. This uses System.Text.Json,
        /// unlike the content JSON.
        /// </summary>
        private void AddTypeToCustomTypeList(string name, PropertyTypeMetadata propertyTypeMetadata, IEnumerable<string> dependencies, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            var json = System.Text.Json.JsonSerializer.Serialize(propertyTypeMetadata);

            if (!contentTypeSerializeResult.CustomPropertyTypeJsons.Select(x => x.Name).Contains(name))
            {
                contentTypeSerializeResult.CustomPropertyTypeJsons.Add(new CustomPropertyTypeModel()
                {
                    Name = name,
                    Json = json,
                    Dependencies = dependencies,
                });
            }
        }

        private bool IsIgnored(PropertyInfo propertyInfo)
        {
            // Ignored if the property carries Newtonsoft's JsonIgnore, has a reserved name, or has
            // a type the repository reports as unsupported.
            return propertyInfo.GetCustomAttributes().Any(x => x is JsonIgnoreAttribute) ||
                   _reservedNames.Contains(propertyInfo.Name) ||
                   !_unsupportedTypeRepository.IsSupported(propertyInfo.PropertyType);
        }

        /// <summary>
        /// Example: [A depends on B, B]. At i=0, B is found, the two swap to [B, A], and j restarts
        /// from i+1 to check B's own dependencies. The result is [B, A]. The per-i placed set stops
        /// mutual dependencies from swapping forever: with A↔B, after one swap A is already placed,
        /// so no second swap occurs. Bracketed "[Name]" dependencies match too.
        /// </summary>
        private IEnumerable<CustomPropertyTypeModel> SortCustomTypes(IEnumerable<CustomPropertyTypeModel> customProperties)
        {
            var items = customProperties.ToArray();

            for(var i = 0; i < items.Length; i++)
            {
                var placed = new HashSet<CustomPropertyTypeModel> { items[i] };
                for(var j = i + 1; j < items.Length; j++)
                {
                    if((items[i].Dependencies.Contains(items[j].Name) || items[i].Dependencies.Contains("[" + items[j].Name + "]")) && placed.Add(items[j]))
                    {
                        var t = items[i];
                        items[i] = items[j];
                        items[j] = t;

                        j = i;
                    }
                }
            }            
            return items;
        }

        private object CreateBlockInstance(BlockData blockData)
        {
            // A null block or a block without a property collection is returned unchanged.
            if (blockData?.Property == null)
            {
                return blockData;
            }

            foreach (var property in blockData.Property)
            {
                // Nested blocks recurse. Other properties get a new instance of their value type,
                // and a null result leaves the existing value alone.
                var value = property is IPropertyBlock
                    ? CreateBlockInstance((BlockData)property.Value)
                    : property.PropertyValueType.CreateInstance();

                if (value != null)
                {
                    property.Value = value;
                }
            }

            return blockData;
        }

        private PropertyDefinition GetPropertyDefinition(ContentType contentType, string propertyName)
        {
            var propertyDefinitionCollection = contentType?.PropertyDefinitions;
            // Name matching is case-sensitive. SingleOrDefault throws if two definitions share a
            // name; a null type or collection yields null.
            return propertyDefinitionCollection?.SingleOrDefault(x => x.Name.Equals(propertyName));
        }

        /// <summary>
        /// Tries Flatten first. Otherwise it finds the non-interface generic ancestor named like
        /// typeof(PropertyModel&lt;,&gt;).Name ("PropertyModel`2") and takes its first generic
        /// argument, so a model deriving from PropertyModel&lt;X, Y&gt; yields X. Any exception,
        /// including one from a null value, is swallowed and gives null.
        /// </summary>
        private Type GetPropertyModelValueType(object propertyValue)
        {
            Type valueType = null;

            try
            {
                if (propertyValue is IFlattenableProperty flattenedProperty)
                {
                    valueType = flattenedProperty.Flatten()?.GetType();
                }

                if (valueType == null)
                {
                    valueType = ReflectionHelper.GetParentGenericTypes(propertyValue.GetType())
                        .Where(t => !t.IsInterface)
                        .SingleOrDefault(t => string.Equals(t.Name, typeof(PropertyModel<,>).Name, StringComparison.OrdinalIgnoreCase))?
                        .GetGenericArguments()[0];
                }
            }
            catch
            {
            }

            return valueType;
        }

        private bool IsSearchableBaseField(string fieldName) => SearchableBaseFields.Contains(fieldName);

        /// <summary>
        /// Matches both the plain and the bracketed list form; names such as "LanguageModelSearch"
        /// do not match.
        /// </summary>
        private bool IsLanguageModel(string typeName) => (typeName == "LanguageModel" || typeName == "[LanguageModel]");

        private string ReplaceLanguageModelType(string typeName)
        {
            if (!IsLanguageModel(typeName))
            {
                return typeName;
            }

            // "[LanguageModel]" becomes "[ContentLanguageModel]", keeping the list brackets.
            return typeName.Replace("LanguageModel", "ContentLanguageModel");
        }
    }
}
