/*
 * Builds a JSON description of the CMS content types and of the value types their properties use,
 * for the synchronization feature. For each supported content type it makes an unsaved instance
 * filled with sample values and runs it through the content serializer. A callback turns the
 * resulting API model into type metadata and records every special value type it meets in a shared
 * cache. After the loop it adds an abstract "Content" base type and expands the cached types
 * recursively into property type entries, in plain and "Search" variants. It then orders those
 * entries by dependency and attaches the site languages. The caches are locals threaded through
 * the private methods, so expansion has to wait until every content type has been visited.
 */
using EPiServer;
using EPiServer.DataAbstraction;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using EPiServer.ContentApi.Cms;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.Core;
using EPiServer.SpecializedProperties;
using EPiServer.Web;
using Microsoft.Extensions.Options;
using Dalnonix.Query.Synchronizer.Configuration;
using Dalnonix.Query.Synchronizer.Models;
using System.Text.Json;

namespace Dalnonix.Query.Synchronizer.Core
{
    /// <summary>
    /// Only the constructor that takes dependencies gives a usable instance. The parameterless one
    /// leaves every field but the reserved names unset, and each instance method reads at least one
    /// of them.
    /// </summary>
    public class ContentTypeSerializer
    {
        private readonly ContentSerializer _contentSerializer;

        private readonly IContentTypeRepository _contentTypeRepository;

        private readonly IContentRepository _contentRepository;

        private readonly ISiteLanguagesLoader _siteLanguagesLoader;

        private readonly IOptions<QueryOptions> _queryOptions;

        /// <summary>
        /// Evaluated on the first call to CreateDummyContent and reused afterwards. It needs the
        /// root page to have at least one child, because Last throws on an empty sequence.
        /// </summary>
        private readonly Lazy<ContentReference> _startContentLink;

        /// <summary>
        /// Used as a name filter in two places: on reflected CLR properties through IsIgnored, and
        /// on keys of the API model's Properties dictionaries.
        /// </summary>
        private string[] _reservedNames = new[] { "__typename" };
        /// <summary>
        /// A new array is returned on each access. Among the API model's own members, only those
        /// listed here are marked searchable.
        /// </summary>
        public static string[] SearchableBaseFields => new[] { "Name" };

        public ContentTypeSerializer()
        {

        }

        public ContentTypeSerializer(ContentSerializer contentSerializer,
            IContentTypeRepository contentTypeRepository,
            IContentRepository contentRepository,
            ISiteLanguagesLoader siteLanguagesLoader,
            IOptions<QueryOptions> queryOptions)
        {
            _contentSerializer = contentSerializer;
            _contentTypeRepository = contentTypeRepository;
            _contentRepository = contentRepository;
            _siteLanguagesLoader = siteLanguagesLoader;
            _queryOptions = queryOptions;

            // Defers the repository query until a dummy content item is first needed, rather than
            // running it in the constructor.
            _startContentLink = new Lazy<ContentReference>(() => _contentRepository.GetChildren<PageData>(ContentReference.RootPage).Last().ContentLink);
        }


        public string CreateJsonForContentTypes()
        {
            var customPropertyTypeJson = CreateJsonListForContentTypesAndCustomProperties();
            var newItems = customPropertyTypeJson.ContentTypeJsons.ToArray();

            // Content type values and property type Json strings are already serialized, so they
            // are joined as raw JSON. Languages are wrapped in quotes by hand: ["en","sv"] becomes
            // ["en","sv"], and an empty list gives [""].
            return $@"{{""languages"":[""{string.Join("\",\"", customPropertyTypeJson.Languages)}""],""contentTypes"":[{string.Join(",", newItems.Select(o => o.Value))}],""propertyTypes"":[{string.Join(",", customPropertyTypeJson.CustomPropertyTypeJsons.Select(o => o.Json))}]}}";
        }

        public ContentTypeSerializeResult CreateJsonListForContentTypesAndCustomProperties()
        {
            // When sync is off, a fresh result is returned with no content types, property types
            // or languages filled in by this method.
            if (!_queryOptions.Value.SynchronizationEnabled)
            {
                return new ContentTypeSerializeResult();
            }

            var results = new ContentTypeSerializeResult();

            // Maps a type's simple name to its Type and collects every special value type seen
            // across all content types, for expansion once the loop ends.
            Dictionary<string, Type> specialTypesCache = new();
            // Holds the bare names of special types used by at least one searchable property;
            // these are later emitted a second time with a "Search" suffix.
            List<string> searchableTypesCache = new();
            var contentTypes = GetContentTypes();

            foreach (var contentType in contentTypes)
            {
                var dummyContent = CreateDummyContent(contentType);
                // The callback receives the API model built from the dummy content and returns the
                // metadata object to serialize in its place, so the stored JSON describes the
                // type, not the dummy values.
                var contentTypeSerializeResult = _contentSerializer.CreateJsonContent(dummyContent, (ContentApiModel contentApiModel) =>
                {
                    var contentTypeMetadata =
                        CreateContentTypeMetadata(contentType, contentApiModel, specialTypesCache, results);

                    // Media, image and video types get an extra searchable string property named
                    // Content, which has no counterpart among the reflected or CMS-defined
                    // properties.
                    if (contentType.Base == ContentTypeBase.Media || contentType.Base == ContentTypeBase.Image || contentType.Base == ContentTypeBase.Video)
                    {
                        contentTypeMetadata.Properties.Add(new ContentTypePropertyMetadata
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

                    // Must run after the properties are complete, because it rewrites the Type of
                    // searchable properties whose type is a cached special type.
                    UpdateSearchableTypes(contentTypeMetadata.Properties, searchableTypesCache, specialTypesCache);

                    return contentTypeMetadata;

                }, false);

                results.ContentTypeJsons.Add(contentType.Name, contentTypeSerializeResult);
            }
            // Runs after the loop so that special types found on the abstract Content type also
            // enter the cache before UpdateCustomTypeList reads it.
            AddIContentPropertiesToContentTypeMetaData(results, specialTypesCache);
            UpdateCustomTypeList(specialTypesCache, searchableTypesCache, results);

            // Block and special type entries are added depth-first and by dictionary order, so
            // they are reordered here so that each one follows the entries it depends on.
            var sortedCustomPropertyTypeModels = SortCustomTypes(results.CustomPropertyTypeJsons);
            results.SetCustomPropertyTypeJsons(sortedCustomPropertyTypeModels);

            results.Languages = _siteLanguagesLoader.GetSiteLanguages();


            return results;

        }

        private void UpdateSearchableTypes(List<ContentTypePropertyMetadata> properties, List<string> searchableTypesCache, Dictionary<string, Type> specialTypesCache)
        {
            // Strips list brackets so "[Foo]" and "Foo" compare as the same type name.
            Func<string, string> getType = type => type.Replace("[", "").Replace("]", "");
            // Picks searchable properties whose bare type is a cached special type not yet marked
            // searchable, and adds those names to the shared searchable cache.
            var types = properties.Where(m => m.Searchable && specialTypesCache.ContainsKey(getType(m.Type)) && !searchableTypesCache.Contains(getType(m.Type))).Select(m => getType(m.Type));

            searchableTypesCache.AddRange(types);

            // Every searchable property whose bare type is in the cache points at the Search
            // variant: "[Foo]" becomes "[FooSearch]", and "Foo" becomes "FooSearch".
            // Non-searchable properties keep the plain type.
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
        /// Builds the abstract base type that every content type lists in its ContentType array. It
        /// starts from an empty API model so that only members and filter-added properties shared
        /// by all content appear.
        /// </summary>
        private void AddIContentPropertiesToContentTypeMetaData(ContentTypeSerializeResult contentTypeSerializeResult, Dictionary<string, Type> specialTypesCache)
        {
            var contentApiModel = new ContentApiModel
            {
                ContentType = new List<string>(),
                ExistingLanguages = new List<LanguageModel>(),
            };

            // Each registered model filter runs on the empty model, so properties that filters
            // inject into every item also become part of the base type.
            var converterContext = _contentSerializer.CreateConverterContext(null, true);
            foreach (var contentApiModelFilter in _contentSerializer.ContentApiModelFilters)
            {
                contentApiModelFilter.Filter(contentApiModel, converterContext);
            }

            var properties = ExtractBasicProperties(contentApiModel, specialTypesCache);
            // A bare ContentType named "Content" is passed, so block types found here are named
            // with the "Content" prefix.
            properties.AddRange(ExtractExtendProperties(
                new ContentType() { Name = "Content" },
                contentApiModel, specialTypesCache, contentTypeSerializeResult));

            // Adds a searchable string list for full-text data, found only on the base type.
            properties.Add(new ContentTypePropertyMetadata
            {
                Name = "_fulltext",
                Type = "[String]",
                Searchable = true
            });

            var contentTypeMetadata = new ContentTypeMetadata
            {
                Name = "Content",
                DisplayName = "Content",
                Description = string.Empty,
                Base = string.Empty,
                Abstract = true,
                Properties = properties
            };

            // Serialized directly instead of through the CreateJsonContent callback, since there
            // is no content item behind this type.
            var iContentJson = _contentSerializer.SerializeContent(contentTypeMetadata);
            contentTypeSerializeResult.ContentTypeJsons.Add(contentTypeMetadata.Name, iContentJson);
        }

        /// <summary>
        /// Update Custom Type List recursively
        /// </summary>
        /// <param name="specialTypes"></param>
        /// <param name="searchableTypesCache"></param>
        /// <param name="contentTypeSerializeResult"></param>
        private void UpdateCustomTypeList(Dictionary<string, Type> specialTypes, List<string> searchableTypesCache, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            // Shared across all iterations of a pass, so a nested type already walked from an
            // earlier entry is not walked again. The second pass starts from an empty list so
            // Search variants are walked afresh.
            var visitedTypes = new List<Type>();
            foreach (var specialType in specialTypes)
            {
                visitedTypes.Add(specialType.Value);
                AddSpecialValueType(specialType.Value, contentTypeSerializeResult, visitedTypes);
            }

            visitedTypes.Clear();

            // Only types recorded as used by a searchable property get Search variants. Nested
            // special types reached from them also get Search variants, because the flag is passed
            // down.
            foreach (var specialType in specialTypes.Where(m => searchableTypesCache.Contains(m.Key)))
            {
                visitedTypes.Add(specialType.Value);

                AddSpecialValueType(specialType.Value, contentTypeSerializeResult, visitedTypes, true);
            }
        }

        private ContentType[] GetContentTypes()
        {
            // Matching is done on the base enum's string name against the serializer's supported
            // list, so unsupported bases are never serialized.
            return _contentTypeRepository.List().Where(x => _contentSerializer.SupportedContentBaseTypes.Contains(x.Base.ToString())).ToArray();
        }

        private IContent CreateDummyContent(ContentType contentType)
        {
            // Gets a new unsaved instance of the given type under the start page. It is never
            // saved; it only feeds the serializer.
            var dummyContent = _contentRepository.GetDefault<IContent>(_startContentLink.Value, contentType.ID);

            // A placeholder link and name give the serializer the identity values it reads. These
            // same names are in the list passed to ForEachProperty below.
            dummyContent.ContentLink = new ContentReference(1);
            dummyContent.Name = "dummy";

            dummyContent.GetOriginalType().ForEachProperty(property =>
            {
                if (IsIgnored(property))
                {
                    return;
                }

                GetPropertyDefinition(contentType, property.Name);

                // Block properties keep the instance that GetDefault created, with its inner
                // values filled in. Other property types get a fresh instance of their declared
                // type.
                var value = typeof(BlockData).IsAssignableFrom(property.PropertyType) ?
                    CreateBlockInstance((BlockData)property.GetValue(dummyContent))
                    : property.PropertyType.CreateInstance();

                // A null instance leaves the default value in place.
                if (value != null)
                {
                    // Property-data objects that are still null are skipped, so they do not
                    // overwrite the default.
                    if (typeof(PropertyData).IsAssignableFrom(value.GetType()) && ((PropertyData)value).IsNull)
                    {
                        return;
                    }

                    // Looks the property up on the runtime type, which can differ from the
                    // reflected original type. Read-only properties are left alone.
                    var dummyProperty = dummyContent.GetType().GetProperty(property.Name);
                    if (dummyProperty.SetMethod != null)
                    {
                        dummyProperty.SetValue(dummyContent, value);
                    }
                }

            }, "property", "ContentLink", "PageLink", "Name", "ContentTypeID", "PageTypeID");

            return dummyContent;
        }

        private ContentTypeMetadata CreateContentTypeMetadata(ContentType contentType, ContentApiModel contentApiModel, Dictionary<string, Type> specialTypesCache, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            // ContentType lists "Content" so that each content type points at the abstract base
            // type built in AddIContentPropertiesToContentTypeMetaData.
            var contentTypeMetadata = new ContentTypeMetadata
            {
                Name = contentType.Name,
                DisplayName = contentType.DisplayName,
                SortOrder = contentType.SortOrder,
                Description = contentType.Description,
                Base = contentType.Base.ToString(),
                ContentType = new string[] { "Content" },
            };

            var properties = contentTypeMetadata.Properties;

            // Reflected members of the API model come first, followed by the CMS-defined
            // properties from its Properties dictionary.
            properties.AddRange(ExtractBasicProperties(contentApiModel, specialTypesCache));
            properties.AddRange(ExtractExtendProperties(contentType, contentApiModel, specialTypesCache, contentTypeSerializeResult));

            return contentTypeMetadata;
        }

        private List<ContentTypePropertyMetadata> ExtractBasicProperties(ContentApiModel contentApiModel, Dictionary<string, Type> specialTypesCache)
        {
            var result = new List<ContentTypePropertyMetadata>();
            // Walks the API model's own CLR properties. The Properties dictionary is excluded by
            // name because ExtractExtendProperties handles it.
            contentApiModel.GetOriginalType().ForEachProperty(property =>
            {
                if (IsIgnored(property))
                {
                    return;
                }

                // When a member is null, a new instance of its declared type is created so that
                // the runtime type can still be inspected.
                var value = property.GetValue(contentApiModel);
                if (value == null)
                {
                    value = property.PropertyType.CreateInstance();
                }

                // The runtime type of the value is preferred, so a member declared as a base type
                // is described by the concrete type it holds.
                var propertyType = value?.GetOriginalType() ?? property.PropertyType;

                var customProperty = GetPropertyMetadata(property.Name);

                var type = propertyType.GetPropertyDataTypeName();
                // Basic members carry no CMS definition; searchability comes only from
                // SearchableBaseFields.
                customProperty.Searchable = IsSearchableBaseField(property.Name);

                customProperty.Type = ReplaceLanguageModelType(type);

                result.Add(customProperty);

                // Special types are cached for later expansion into property type entries.
                if (propertyType.IsSpecialType())
                {
                    CacheSpecialType(propertyType, specialTypesCache);
                }

            }, "Properties");

            return result;
        }

        private List<ContentTypePropertyMetadata> ExtractExtendProperties(ContentType contentType, ContentApiModel contentApiModel, Dictionary<string, Type> specialTypesCache, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            List<ContentTypePropertyMetadata> result = new();
            // Each entry is one CMS property of the content type. Its definition, when found,
            // supplies default value, order, help text, searchability and tab.
            foreach (var propertyValue in contentApiModel.Properties.Where(x => !_reservedNames.Contains(x.Key)))
            {
                var propertyDefinition = GetPropertyDefinition(contentType, propertyValue.Key);

                var valueType = GetPropertyModelValueType(propertyValue.Value);

                var customProperty = GetPropertyMetadata(propertyValue.Key, propertyDefinition);
                if (propertyValue.Value is BlockPropertyModel block)
                {
                    // The generated name joins the content type name and the block class name, for
                    // example ArticlePage and TeaserBlock give ArticlePageTeaserBlock, so the same
                    // block class gets a separate type per content type.
                    customProperty.Type = $"{contentType.Name}{((PropertyData)block.PropertyDataProperty).PropertyValueType.Name}";
                    AddBlockType(customProperty.Type, block, specialTypesCache, contentTypeSerializeResult);
                }
                else
                {
                    // Falls back to the value's runtime type when no model value type can be
                    // resolved.
                    var propertyDataType = (valueType ?? propertyValue.Value?.GetType()).GetPropertyDataTypeName();
                    customProperty.Type = ReplaceLanguageModelType(propertyDataType);

                    if (valueType.IsSpecialType())
                    {
                        CacheSpecialType(valueType, specialTypesCache);
                    }

                }

                result.Add(customProperty);
            }
            return result;
        }

        /// <summary>
        /// Gets the propertye metadata for a given ContentType Property.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="propertyDefinition"></param>
        /// <returns></returns>
        private static ContentTypePropertyMetadata GetPropertyMetadata(string propertyName, PropertyDefinition propertyDefinition = null)
        {
            // Without a definition, the metadata gets empty strings, field order 0 and Searchable
            // false.
            return new ContentTypePropertyMetadata
            {
                Name = propertyName,
                DefaultValue = propertyDefinition?.DefaultValue ?? string.Empty,
                FieldOrder = propertyDefinition?.FieldOrder ?? 0,
                HelpText = propertyDefinition?.HelpText ?? string.Empty,
                Searchable = propertyDefinition?.Searchable ?? false,
                Tab = propertyDefinition?.Tab?.Name ?? string.Empty
            };
        }

        /// <summary>
        /// Caches type if it has not been identified
        /// </summary>
        /// <param name="propertyType"></param>
        /// <param name="specialTypesCache"></param>
        private void CacheSpecialType(Type propertyType, Dictionary<string, Type> specialTypesCache)
        {
            // Keyed by the simple Name after removing the generic wrapper. Two types with the same
            // Name share one entry, and the first one seen is kept.
            var type = propertyType.WithoutGeneric();

            if (!specialTypesCache.ContainsKey(type.Name))
            {
                specialTypesCache.Add(type.Name, type);
            }
        }

        private void AddBlockType(string name, BlockPropertyModel block, Dictionary<string, Type> specialTypesCache, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            // Describes a block as a property type whose members are the block's inner properties.
            // Dependencies list the member types that must be emitted first.
            var propertyTypeModel = new PropertyTypeMetadata { Name = name };
            var dependencies = new List<string>();
            foreach (var blockProperty in block.Properties.Where(x => !_reservedNames.Contains(x.Key)))
            {
                // Each member starts as String and is overwritten below with the resolved type.
                var blockPropertyTypeModel = new PropertyValueTypeMetadata() { Name = blockProperty.Key, Type = typeof(string).Name };

                if (blockProperty.Value is BlockPropertyModel blockModel)
                {
                    // A nested block is named by appending its class name to the parent's
                    // generated name, for example ArticlePageTeaserBlock plus LinkBlock gives
                    // ArticlePageTeaserBlockLinkBlock.
                    blockPropertyTypeModel.Type = $"{name}{((PropertyData)blockModel.PropertyDataProperty).PropertyValueType.Name}";

                    propertyTypeModel.Properties.Add(blockPropertyTypeModel);
                    // The dependency recorded is the generated type name, which SortCustomTypes
                    // matches.
                    dependencies.Add(blockPropertyTypeModel.Type);

                    // Recursion registers the nested block before its parent, because the parent
                    // is registered only after this loop ends.
                    AddBlockType(blockPropertyTypeModel.Type, blockModel, specialTypesCache, contentTypeSerializeResult);
                }
                else
                {
                    var valueType = GetPropertyModelValueType(blockProperty.Value);
                    // A null valueType would throw on GetPropertyDataTypeName. In that case the
                    // surrounding loop stops and the block is not registered.
                    var newType = ReplaceLanguageModelType(valueType.GetPropertyDataTypeName());

                    propertyTypeModel.Properties.Add(blockPropertyTypeModel);
                    blockPropertyTypeModel.Type = newType;

                    // Special member types are cached for the later expansion pass and recorded as
                    // dependencies under their possibly bracketed type name.
                    if (valueType.IsSpecialType())
                    {
                        CacheSpecialType(valueType, specialTypesCache);
                        dependencies.Add(newType);
                    }
                }

            }

            // If the name is already registered, for example by another content type, this entry
            // is dropped.
            AddTypeToCustomTypeList(name, propertyTypeModel, dependencies, contentTypeSerializeResult);
        }

        private void AddSpecialValueType(Type valueType, ContentTypeSerializeResult contentTypeSerializeResult, IList<Type> visitedTypes = null, bool parentIsSearchable = false)
        {
            var searchableSuffix = parentIsSearchable ? "Search" : "";
            // LanguageModel is described as ContentLanguageModel, matching the name substitution
            // done by ReplaceLanguageModelType.
            var type = IsLanguageModel(valueType.Name) ? typeof(ContentLanguageModel) : valueType;

            var propertyTypeMetadata = new PropertyTypeMetadata { Name = type.Name + searchableSuffix};
            var dependencies = new List<string>();



            // The null argument means no property names are excluded; only JsonIgnore and reserved
            // names are skipped, through IsIgnored.
            type.ForEachProperty(property =>
            {
                if (IsIgnored(property))
                {
                    return;
                }
                var propertyType = property.PropertyType;
                var isSpecialType = propertyType.IsSpecialType();
                // Members of the API model type are treated as references to the abstract Content
                // type and are never expanded recursively.
                var isContentType = isSpecialType && propertyType == typeof(ContentApiModel);

                if (isSpecialType && !isContentType)
                {
                    var specialType = property.PropertyType.WithoutGeneric();

                    // Types are compared by FullName. When visitedTypes is null, the comparison
                    // yields false, so nested types are not walked.
                    if (visitedTypes?.Where(m => m.FullName == specialType.FullName).Any() == false)
                    {
                        visitedTypes.Add(specialType);
                        AddSpecialValueType(specialType, contentTypeSerializeResult, visitedTypes, parentIsSearchable);
                    }

                    // A dependency is recorded even when the type was already visited, so
                    // SortCustomTypes still orders it ahead of this entry.
                    dependencies.Add(ReplaceLanguageModelType(specialType.Name) + searchableSuffix);
                }



                var typeName = isContentType ? "Content" : propertyType.GetPropertyDataTypeName();
                typeName = ReplaceLanguageModelType(typeName);

                if (isContentType)
                {
                    // A list-typed member becomes "[Content]" and a single one becomes "Content".
                    typeName = typeName.Contains("]") ? "[Content]" : "Content";
                }

                // Inside a Search variant, special members point at Search variants too, for
                // example "[Foo]" becomes "[FooSearch]".
                if (parentIsSearchable && isSpecialType && !isContentType)
                {
                    if (typeName.Contains("]"))
                        typeName = typeName.Replace("]", "Search]");
                    else
                        typeName = typeName + "Search";
                }

                // Only non-special string-typed members are searchable candidates in their own
                // right.
                var searchable = !isSpecialType && typeof(string).IsAssignableFrom(propertyType.WithoutGeneric());
                // Because | binds tighter than &&, this reads parentIsSearchable && (isSpecialType
                // | searchable). So nothing is searchable in a plain variant, while in a Search
                // variant special members and string members are searchable.
                var customProperty = new PropertyValueTypeMetadata
                {
                    Name = property.Name,
                    Type = typeName,
                    Searchable = parentIsSearchable && isSpecialType | searchable
                };

                propertyTypeMetadata.Properties.Add(customProperty);
            }, null);


            AddTypeToCustomTypeList(propertyTypeMetadata.Name, propertyTypeMetadata, dependencies, contentTypeSerializeResult);
        }

        private void AddTypeToCustomTypeList(string name, PropertyTypeMetadata propertyTypeMetadata, IEnumerable<string> dependencies, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            // The System.Text.Json serializer is named in full because Newtonsoft.Json, also
            // imported, has a type of the same name.
            var specialTypeJson = System.Text.Json.JsonSerializer.Serialize(propertyTypeMetadata);

            // Names are unique in the list: the first registration wins, and later entries with
            // the same name are dropped even if their members differ.
            if (!contentTypeSerializeResult.CustomPropertyTypeJsons.Select(x => x.Name).Contains(name))
            {
                contentTypeSerializeResult.CustomPropertyTypeJsons.Add(new CustomPropertyTypeModel
                {
                    Name = name,
                    Json = specialTypeJson,
                    Dependencies = dependencies
                });
            }
        }

        #region Helpers

        /// <summary>
        /// Checks if the property has a JsonIgnore attribute
        /// </summary>
        private bool IsIgnored(PropertyInfo propertyInfo)
        {
            // The attribute matched is Newtonsoft's JsonIgnoreAttribute, since System.Text.Json's
            // attribute lives in a namespace that is not imported here.
            if (propertyInfo.GetCustomAttributes().Any(x => x is JsonIgnoreAttribute))
            {
                return true;
            }

            if (_reservedNames.Contains(propertyInfo.Name))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sort the <see cref="CustomPropertyTypeModel"/> in order of its dependency usage
        /// </summary>
        /// <param name="customProperties"></param>
        /// <returns></returns>
        private IEnumerable<CustomPropertyTypeModel> SortCustomTypes
            (IEnumerable<CustomPropertyTypeModel> customProperties)
        {
            // Works on a copy in array form, so the caller gets a new sequence to store.
            var arr = customProperties.ToArray();
            for (var i = 0; i < arr.Length; i++)
            {
                // Example: [A depends on B, B]. At i=0 and j=1, A needs B, so they swap to [B, A]
                // and the scan restarts. B does not need A, so the order stays B, A.
                var placed = new HashSet<CustomPropertyTypeModel> { arr[i] };
                for (var j = i + 1; j < arr.Length; j++)
                {
                    // Swapping moves the dependency ahead of the item that needs it, and resetting
                    // j rescans everything after position i, so each type ends up after the types
                    // it depends on. Both a plain name and its list form "[Name]" count as a
                    // dependency. A type is moved into position i only once, so a cycle ends.
                    if ((arr[i].Dependencies.Contains(arr[j].Name) || arr[i].Dependencies.Contains($"[{arr[j].Name}]")) && placed.Add(arr[j]))
                    {
                        var x = arr[i];
                        arr[i] = arr[j];
                        arr[j] = x;
                        j = i;
                    }
                }
            }

            return arr;
        }

        private object CreateBlockInstance(BlockData blockData)
        {
            // A null block or one without a property collection is returned unchanged.
            if (blockData?.Property == null)
            {
                return blockData;
            }

            foreach (var p in blockData.Property)
            {
                // Nested blocks are filled recursively. Other inner properties get a new instance
                // of their value type, and a null instance leaves the current value.
                var value = p is IPropertyBlock ? CreateBlockInstance((BlockData)p.Value) : p.PropertyValueType.CreateInstance();
                if (value != null)
                {
                    p.Value = value;
                }
            }

            return blockData;
        }

        private PropertyDefinition GetPropertyDefinition(ContentType contentType, string propertyName)
        {
            // Matching is exact and case-sensitive. Null is returned for a null content type, a
            // null definition list or no match, and SingleOrDefault throws if two definitions
            // share the name.
            return contentType?.PropertyDefinitions?.SingleOrDefault(x => x.Name.Equals(propertyName));
        }

        /// <summary>
        /// Finds the CLR type a property model carries, so the schema describes the value and not
        /// the model wrapper.
        /// </summary>
        private Type GetPropertyModelValueType(object propertyValue)
        {
            Type type = null;

            try
            {
                // A flattenable model is described by the runtime type of its flattened value.
                if (propertyValue is IFlattenableProperty flattenableProperty)
                {
                    type = flattenableProperty.Flatten()?.GetType();
                }

                if (type == null)
                {
                    // Otherwise the first generic argument of a PropertyModel<,> base type is
                    // used, found by comparing type names without regard to case.
                    type = propertyValue
                        .GetType()
                        .GetParentGenericTypes()
                        .Where(t => !t.IsInterface)
                        .SingleOrDefault(t => string.Equals(t.Name, typeof(PropertyModel<,>).Name, StringComparison.OrdinalIgnoreCase))
                        ?.GetGenericArguments()[0];
                }
            }
            catch
            {
                // ignored
            }

            // Any exception, including SingleOrDefault finding two matches, leaves the result
            // null, and callers then fall back to other type sources.
            return type;
        }





        private bool IsSearchableBaseField(string fieldName)
        {
            return SearchableBaseFields.Contains(fieldName);
        }

        private bool IsLanguageModel(string typeName)
        {

            // Matches only the exact names "LanguageModel" and "[LanguageModel]", so a name like
            // "FooLanguageModel" does not count.
            return typeName == $"{nameof(LanguageModel)}" || typeName ==$"[{nameof(LanguageModel)}]";

        }

        private string ReplaceLanguageModelType(string typeName)
        {
            if (!IsLanguageModel(typeName))
            {
                return typeName;
            }

            // Keeps the list brackets: "[LanguageModel]" becomes "[ContentLanguageModel]".
            return typeName.Replace("LanguageModel", $"{nameof(ContentLanguageModel)}");
        }
        #endregion
    }


}
