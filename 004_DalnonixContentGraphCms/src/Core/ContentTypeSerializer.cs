/*
 * Builds a JSON description of the CMS content model. It holds one entry per content type, an
 * abstract Content type, a SiteDefinition type, the nested value types they use, and the site
 * languages. Each content type becomes a placeholder content item, which ContentSerializer
 * converts into a ContentApiModel that is then read back as property metadata. While types are
 * processed, a per-run dictionary of special value types and a list of searchable ones are filled,
 * and these drive the custom type pass at the end. Custom types are then reordered so that types
 * they depend on come earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Serialization.Models;
using Dalnonix.ContentGraph.Cms.Models;
using Dalnonix.ContentGraph.Core;
using System.Text.Json;

namespace Dalnonix.ContentGraph.Cms.Core
{
    /// <summary>
    /// Holds no state between runs except the cached start page link. The type caches are local to
    /// one CreateJsonListForContentTypesAndCustomProperties call.
    /// </summary>
    public class ContentTypeSerializer
    {
        protected static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentTypeSerializer));
        private readonly ContentSerializer _contentSerializer;
        private readonly IContentRepository _contentRepository;
        private readonly ISiteLanguagesLoader _siteLanguagesLoader;
        private readonly LoggingSender _loggingSender;

        private readonly IContentTypeLoader _contentTypeLoader;

        /// <summary>
        /// Only Name is marked searchable among the base model properties. A new array is returned
        /// on every read.
        /// </summary>
        public static string[] SearchableBaseFields => new[] { "Name" };

        /// <summary>
        /// Parent used when creating placeholder content: the last child page of the root page,
        /// resolved on first use. If the root has no children, Last() throws, and Lazy keeps
        /// rethrowing that exception, so every content type then fails and is logged.
        /// </summary>
        private readonly Lazy<ContentReference> _startContentLink;

        /// <summary>
        /// Leaves every dependency null, so the serialization members need the other constructor.
        /// </summary>
        public ContentTypeSerializer()
        {
        }

        public ContentTypeSerializer(
            ContentSerializer contentSerializer,
            LoggingSender loggingSender,
            IContentRepository contentRepository,
            ISiteLanguagesLoader siteLanguagesLoader,
            IContentTypeLoader contentTypeLoader)
        {
            _contentSerializer = contentSerializer;
            _loggingSender = loggingSender;
            _contentRepository = contentRepository;
            _siteLanguagesLoader = siteLanguagesLoader;
            _contentTypeLoader = contentTypeLoader;
            _startContentLink = new Lazy<ContentReference>(() => _contentRepository.GetChildren<PageData>(ContentReference.RootPage).Last().ContentLink);
        }

        /// <summary>
        /// These names are left out both from reflected models (through IsIgnored) and from the
        /// dynamic Properties dictionaries of content and blocks.
        /// </summary>
        private string[] _reservedNames = new[] { "__typename", "RolesWithReadAccess" };

        public string CreateJsonForContentTypes()
        {
            var contentTypeJsons = CreateJsonListForContentTypesAndCustomProperties();
            var contentTypes = contentTypeJsons.ContentTypeJsons.ToArray();

            // Builds the JSON by concatenation. Languages are quoted and joined, while content
            // type and custom type entries are already JSON and are inserted as they are, the
            // custom ones in dependency order. With no languages the array becomes [""], because
            // joining nothing yields an empty string.
            return "{\"languages\":[\"" + string.Join("\",\"", contentTypeJsons.Languages) + "\"]," +
                   "\"contentTypes\":[" +
                   string.Join(",", contentTypes.Select(o => o.Value)) +
                   "]," +
                   "\"propertyTypes\":[" +
                   string.Join(",", contentTypeJsons.CustomPropertyTypeJsons.Select(o => o.Json)) +
                   "]}";
        }

        /// <summary>
        /// Order matters here: the loop, Content and SiteDefinition all add to specialTypesCache
        /// before UpdateCustomTypeList turns it into custom types. Sorting only happens once every
        /// custom type is registered.
        /// </summary>
        public ContentTypeSerializeResult CreateJsonListForContentTypesAndCustomProperties()
        {
            var result = new ContentTypeSerializeResult();
            // specialTypesCache maps a simple type name to its type and spans all content types.
            // searchableTypesCache lists the names of special types reached from a searchable
            // property.
            var specialTypesCache = new Dictionary<string, Type>();
            var searchableTypesCache = new List<string>();

            foreach (var contentType in _contentTypeLoader.GetContentTypes())
            {
                try
                {
                    // Properties are filled with fresh instances so that later type detection,
                    // which reads runtime values, sees objects instead of nulls.
                    var content = CreateDummyContent(contentType);

                    // The callback replaces the usual API model output with schema metadata built
                    // from the converted model.
                    var metadataJson = _contentSerializer.CreateJsonContent(content, contentApiModel =>
                    {
                        var contentTypeMetadata = CreateContentTypeMetadata(contentType, contentApiModel, specialTypesCache, result);
                        // Media, image and video types also get a searchable string Content
                        // property at field order 0.
                        if (contentType.Base == ContentTypeBase.Media
                            || contentType.Base == ContentTypeBase.Image
                            || contentType.Base == ContentTypeBase.Video)
                        {
                            contentTypeMetadata.Properties.Add(new ContentTypePropertyMetadata() { Name = "Content", Searchable = true, DefaultValue = string.Empty, Type = "String", FieldOrder = 0, HelpText = string.Empty, Tab = string.Empty });
                        }

                        // Runs after the extra Content property is added, so it can also be
                        // renamed with the Search suffix.
                        UpdateSearchableTypes(contentTypeMetadata.Properties, searchableTypesCache, specialTypesCache);
                        return contentTypeMetadata;
                    });

                    result.ContentTypeJsons.Add(contentType.Name, metadataJson);
                }
                catch (Exception e)
                {
                    // A failing type is logged locally and also sent through the logging sender.
                    // The loop then moves on, so only that type's entry is missing from the
                    // result.
                    var message = $"Serialize content type. Exception: {e.Message}";
                    _logger.Error(message);

                    _loggingSender.Send(LoggingType.Error, message ?? "", e.StackTrace, LoggingLevel.Error);
                }
            }

            AddIContentPropertiesToContentTypeMetaData(result, specialTypesCache);
            AddSiteDefinitionMetaData(result, specialTypesCache);
            UpdateCustomTypeList(specialTypesCache, searchableTypesCache, result);
            // Dependencies can form chains, for example a block holding a special type holding
            // another, so ordering waits until every custom type exists.
            var customPropertyTypeJsons = SortCustomTypes(result.CustomPropertyTypeJsons);
            result.SetCustomPropertyTypeJsons(customPropertyTypeJsons);
            result.Languages = _siteLanguagesLoader.GetSiteLanguages();

            return result;
        }

        /// <summary>
        /// Renames searchable properties whose type is a special type, so they point to the Search
        /// variant that UpdateCustomTypeList generates later. The cache lives for the whole run, so
        /// a type marked searchable by an earlier content type also renames matching searchable
        /// properties in later ones.
        /// </summary>
        private void UpdateSearchableTypes(List<ContentTypePropertyMetadata> properties, List<string> searchableTypesCache, Dictionary<string, Type> specialTypesCache)
        {
            // Strips list brackets so that "[Address]" and "Address" look up the same cache key.
            Func<string, string> getType = type => type.Replace("[", "").Replace("]", "");

            // Only special types are collected here; searchable properties of plain scalar types
            // keep their type name.
            var searchableTypesToAdd = properties
                .Where(m => m.Searchable
                         && specialTypesCache.ContainsKey(getType(m.Type))
                         && !searchableTypesCache.Contains(getType(m.Type)))
                .Select(m => getType(m.Type));

            searchableTypesCache.AddRange(searchableTypesToAdd);

            // For example, with Address in the cache, a searchable "Address" becomes
            // "AddressSearch" and "[Address]" becomes "[AddressSearch]". Non-searchable properties
            // keep the plain type.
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
        /// Builds the abstract Content type from an empty ContentApiModel. Every content type lists
        /// it in its ContentType array.
        /// </summary>
        private void AddIContentPropertiesToContentTypeMetaData(ContentTypeSerializeResult contentTypeSerializeResult, Dictionary<string, Type> specialTypesCache)
        {
            var contentApiModelForContent = new ContentApiModel
            {
                ContentType = new List<string>(),
                ExistingLanguages = new List<LanguageModel>()
            };

            // Running each registered model filter with expandAll lets properties that filters add
            // to the model appear in the Content schema.
            var converterContext = _contentSerializer.CreateConverterContext(expandAll: true);
            foreach (var contentApiModelFilter in _contentSerializer.ContentApiModelFilters)
            {
                contentApiModelFilter.Filter(contentApiModelForContent, converterContext);
            }

            var basicPropertiesOfIContent = ExtractBasicProperties(contentApiModelForContent, specialTypesCache);
            // The placeholder ContentType has no property definitions, so extended properties get
            // default metadata. Block types found here are named with the prefix "Content".
            var extendPropertiesOfIContent = ExtractExtendProperties(new ContentType { Name = "Content" }, contentApiModelForContent, specialTypesCache, contentTypeSerializeResult);

            var propertyOfIContentSchema = new List<ContentTypePropertyMetadata>();
            propertyOfIContentSchema.AddRange(basicPropertiesOfIContent);
            propertyOfIContentSchema.AddRange(extendPropertiesOfIContent);
            // IsCommonDraft is appended last, in the same way as for each concrete content type.
            propertyOfIContentSchema.Add(new ContentTypePropertyMetadata() { Name = "IsCommonDraft", Searchable = false, Type = "Bool", DefaultValue = "false" });
            var iContentJson = new ContentTypeMetadata
            {
                Name = "Content",
                DisplayName = "Content",
                Description = string.Empty,
                Base = string.Empty,
                Abstract = true,
                Properties = propertyOfIContentSchema
            };

            var content = _contentSerializer.SerializeContent(iContentJson);

            contentTypeSerializeResult.ContentTypeJsons.Add(iContentJson.Name, content);
        }

        /// <summary>
        /// Describes the site definition by reflecting over ContentGraphSiteDefinitionModel. It is
        /// not abstract and has an empty ContentType list.
        /// </summary>
        private void AddSiteDefinitionMetaData(ContentTypeSerializeResult contentTypeSerializeResult, Dictionary<string, Type> specialTypesCache)
        {
            var siteDefinitionModel = new ContentGraphSiteDefinitionModel();
            var basicPropertiesOfSiteDefinition = ExtractBasicProperties(siteDefinitionModel, specialTypesCache);

            // The reflected type of ContentRoots is replaced by the name of ContentRootsModel,
            // which is registered as a custom type just below.
            var contentRoots = basicPropertiesOfSiteDefinition.SingleOrDefault(x => x.Name == "ContentRoots");
            if (contentRoots != null)
            {
                contentRoots.Type = typeof(ContentRootsModel).Name;
            }

            // No visited list is passed, so nested special types inside ContentRootsModel are
            // listed as dependencies but not expanded by this call.
            AddSpecialValueType(typeof(ContentRootsModel), contentTypeSerializeResult);
            var siteDefinitionJson = new ContentTypeMetadata
            {
                Name = "SiteDefinition",
                DisplayName = "SiteDefinition",
                Description = string.Empty,
                Base = string.Empty,
                ContentType = new string[0],
                Properties = basicPropertiesOfSiteDefinition
            };

            var content = _contentSerializer.SerializeContent(siteDefinitionJson);
            contentTypeSerializeResult.ContentTypeJsons.Add(siteDefinitionJson.Name, content);
        }

        /// <summary>
        /// The first pass emits a plain custom type for every cached special type and recurses into
        /// the special types nested inside it.
        /// </summary>
        private void UpdateCustomTypeList(Dictionary<string, Type> specialTypes, List<string> searchableTypesCache, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            var visited = new List<Type>();
            foreach (var specialType in specialTypes)
            {
                visited.Add(specialType.Value);
                AddSpecialValueType(specialType.Value, contentTypeSerializeResult, visited);
            }

            // The visited list is reset so the second pass builds Search variants even for types
            // the first pass already reached. Only types in the searchable cache get one.
            visited.Clear();
            foreach (var specialType in specialTypes.Where(m => searchableTypesCache.Contains(m.Key)))
            {
                visited.Add(specialType.Value);
                AddSpecialValueType(specialType.Value, contentTypeSerializeResult, visited, true);
            }
        }

        /// <summary>
        /// Creates an unsaved item of the given type under the start page and fills each writable
        /// property with a new value. Only the converted model is used afterwards.
        /// </summary>
        private IContent CreateDummyContent(ContentType contentType)
        {
            var content = _contentRepository.GetDefault<IContent>(_startContentLink.Value, contentType.ID);

            // A fixed content reference and name are set; nothing here persists the item.
            content.ContentLink = new ContentReference(1);
            content.Name = "dummy";

            content.GetOriginalType().ForEachProperty(property =>
            {
                if (IsIgnored(property))
                {
                    return;
                }

                var propertyDefinition = GetPropertyDefinition(contentType, property.Name);
                // Block properties keep the block created by GetDefault and have its inner values
                // filled. Other property types get a new instance.
                var instance = typeof(BlockData).IsAssignableFrom(property.PropertyType)
                    ? CreateBlockInstance((BlockData)property.GetValue(content))
                    : property.PropertyType.CreateInstance();

                if (instance != null)
                {
                    // A PropertyData instance that reports IsNull is left alone, keeping the
                    // default value.
                    if (typeof(PropertyData).IsAssignableFrom(instance.GetType()) && ((PropertyData)instance).IsNull)
                    {
                        return;
                    }
                    var property1 = content.GetType().GetProperty(property.Name);

                    // Read-only properties are skipped instead of throwing.
                    if (property1.SetMethod != null)
                    {
                        property1.SetValue(content, instance);
                    }
                }
            }, "property", "ContentLink", "PageLink", "Name", "ContentTypeID", "PageTypeID");

            return content;
        }

        private ContentTypeMetadata CreateContentTypeMetadata(ContentType contentType, ContentApiModel contentApiModel, Dictionary<string, Type> specialTypesCache, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            // Each concrete type declares the abstract Content type in its ContentType list.
            var metadata = new ContentTypeMetadata
            {
                Name = contentType.Name,
                DisplayName = contentType.DisplayName,
                SortOrder = contentType.SortOrder,
                Description = contentType.Description,
                Base = contentType.Base.ToString(),
                ContentType = new string[]
                {
                    "Content"
                }
            };

            var basicProperties = ExtractBasicProperties(contentApiModel, specialTypesCache);
            var extendProperties = ExtractExtendProperties(contentType, contentApiModel, specialTypesCache, contentTypeSerializeResult);

            metadata.Properties.AddRange(basicProperties);
            metadata.Properties.AddRange(extendProperties);
            // Every content type ends with a non-searchable boolean IsCommonDraft that defaults to
            // "false".
            metadata.Properties.Add(new ContentTypePropertyMetadata() { Name = "IsCommonDraft", Searchable = false, Type = "Bool", DefaultValue = "false" });

            return metadata;
        }

        /// <summary>
        /// Reflects over the public properties of a model, apart from Properties, which
        /// ExtractExtendProperties handles. It yields metadata with default values, since there is
        /// no property definition.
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

                // Uses the current value, or a new instance when the value is null, so the runtime
                // type (for example a subclass) decides the type name.
                var contentApiInstance = property.GetValue(contentApiModel) ?? property.PropertyType.CreateInstance();
                var propertyValueType = contentApiInstance?.GetOriginalType() ?? property.PropertyType;
                var propertyMetadata = GetPropertyMetadata(property.Name);

                var typeName = ReplaceLanguageModelType(propertyValueType.GetPropertyDataTypeName());
                // A base field is searchable only when its name is listed in SearchableBaseFields.
                propertyMetadata.Searchable = IsSearchableBaseField(property.Name);
                propertyMetadata.Type = typeName;
                result.Add(propertyMetadata);

                if (propertyValueType.IsSpecialType())
                {
                    CacheSpecialType(propertyValueType, specialTypesCache);
                }
            }, "Properties");

            return result;
        }

        /// <summary>
        /// Turns the dynamic property dictionary of a converted model into metadata. Definition
        /// values such as default, help text, tab, order and searchable come from the content type
        /// when a definition with the same name exists.
        /// </summary>
        private List<ContentTypePropertyMetadata> ExtractExtendProperties(ContentType contentType, ContentApiModel contentApiModel, Dictionary<string, Type> specialTypesCache, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            var result = new List<ContentTypePropertyMetadata>();
            var notBasicProperties = contentApiModel.Properties.Where(x => !_reservedNames.Contains(x.Key));

            foreach (var property in notBasicProperties)
            {
                var propertyDefinition = GetPropertyDefinition(contentType, property.Key);
                var valueType = GetPropertyModelValueType(property.Value);
                var propertyMetadata = GetPropertyMetadata(property.Key, propertyDefinition);

                if (property.Value is BlockPropertyModel blockProperty)
                {
                    // Block types are named by content type plus block type. For example,
                    // ArticlePage holding a HeroBlock gives "ArticlePageHeroBlock", so the same
                    // block used in two content types becomes two custom types.
                    propertyMetadata.Type = contentType.Name + blockProperty.PropertyDataProperty.PropertyValueType.Name;

                    AddBlockType(propertyMetadata.Type, blockProperty, specialTypesCache, contentTypeSerializeResult);
                }
                else
                {
                    // If the model's generic value type can't be found, the runtime type of the
                    // value is used instead.
                    var typeToLook = valueType ?? property.Value?.GetType();
                    var typeName = typeToLook.GetPropertyDataTypeName();

                    propertyMetadata.Type = ReplaceLanguageModelType(typeName);

                    if (valueType.IsSpecialType())
                    {
                        CacheSpecialType(valueType, specialTypesCache);
                    }
                }

                result.Add(propertyMetadata);
            }

            return result;
        }

        /// <summary>
        /// When there is no definition, the defaults are empty strings, order 0 and not searchable.
        /// </summary>
        private static ContentTypePropertyMetadata GetPropertyMetadata(string propertyName, PropertyDefinition propertyDefinition = null)
        {
            return new ContentTypePropertyMetadata()
            {
                Name = propertyName,
                DefaultValue = propertyDefinition?.DefaultValue ?? string.Empty,
                FieldOrder = propertyDefinition?.FieldOrder ?? 0,
                HelpText = propertyDefinition?.HelpText ?? string.Empty,
                Searchable = propertyDefinition?.Searchable ?? false,
                Tab = propertyDefinition?.Tab?.Name ?? String.Empty
            };
        }

        /// <summary>
        /// The cache key is the simple name of the non-generic type, so the first type seen under a
        /// name is kept and later ones with that name are ignored.
        /// </summary>
        private void CacheSpecialType(Type propertyType, IDictionary<string, Type> specialTypesCache)
        {
            var typeToAdd = propertyType.WithoutGeneric();
            if (!specialTypesCache.ContainsKey(typeToAdd.Name))
            {
                specialTypesCache.Add(typeToAdd.Name, typeToAdd);
            }
        }

        /// <summary>
        /// Registers a block as a custom type and recurses into nested blocks. Each nested block
        /// name is built from its parent's name, for example "ArticlePageHeroBlock" +
        /// "ButtonBlock".
        /// </summary>
        private void AddBlockType(string name, BlockPropertyModel block, Dictionary<string, Type> specialTypesCache, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            var propertyTypeMetadata = new PropertyTypeMetadata {Name = name};
            var dependencies = new List<string>();

            foreach (var property in block.Properties.Where(x => !_reservedNames.Contains(x.Key)))
            {
                // Each sub-property starts as String and is overwritten below with the detected
                // type.
                var propertyValue = new PropertyValueTypeMetadata() {Name = property.Key, Type = typeof(string).Name };
                
                if (property.Value is BlockPropertyModel valuePropertyModel)
                {
                    propertyValue.Type = name + valuePropertyModel.PropertyDataProperty.PropertyValueType.Name;
                    propertyTypeMetadata.Properties.Add(propertyValue);
                    // The nested block and any special value types are recorded as dependencies so
                    // sorting can place them before this block.
                    dependencies.Add(propertyValue.Type);

                    AddBlockType(propertyValue.Type, valuePropertyModel, specialTypesCache, contentTypeSerializeResult);
                }
                else
                {
                    var valueType = GetPropertyModelValueType(property.Value);

                    var typeName = valueType.GetPropertyDataTypeName();

                    typeName = ReplaceLanguageModelType(typeName);
                    propertyTypeMetadata.Properties.Add(propertyValue);
                    propertyValue.Type = typeName;
                    if (valueType.IsSpecialType())
                    {
                        CacheSpecialType(valueType, specialTypesCache);
                        dependencies.Add(typeName);
                    }
                }
            }

            // If a type with this name is already registered, this block's metadata is dropped.
            AddTypeToCustomTypeList(name, propertyTypeMetadata, dependencies, contentTypeSerializeResult);
        }

        /// <summary>
        /// Reflects over a special value type and emits it as a custom type. When
        /// parentIsSearchable is set, it emits the "Search" variant, whose nested special types
        /// also point to their Search variants.
        /// </summary>
        private void AddSpecialValueType(Type valueType, ContentTypeSerializeResult contentTypeSerializeResult, IList<Type> visitedTypes = null, bool parentIsSearchable = false)
        {
            var searchableSuffix = parentIsSearchable ? "Search" : "";
            // LanguageModel is described through ContentLanguageModel, which matches the renaming
            // done by ReplaceLanguageModelType.
            var targetType = IsLanguageModel(valueType.Name) ? typeof(ContentLanguageModel) : valueType;

            var propertyTypeMetadata = new PropertyTypeMetadata
            {
                Name = targetType.Name + searchableSuffix
            };
            var dependencies = new List<string>();

            targetType.ForEachProperty(property =>
            {
                if (IsIgnored(property))
                {
                    return;
                }

                var propertyType = property.PropertyType;
                var isSpecialType = propertyType.IsSpecialType();
                var isIContent = isSpecialType && propertyType == typeof(ContentApiModel);

                if (isSpecialType && !isIContent)
                {
                    var specialType = property.PropertyType.WithoutGeneric();
                    // With a null visited list the comparison gives false, so nothing recurses.
                    // With a list, each nested type is expanded once, which stops recursion on
                    // types that refer to each other.
                    if (visitedTypes?.Where(m => m.FullName == specialType.FullName).Any() == false)
                    {
                        visitedTypes.Add(specialType);
                        AddSpecialValueType(specialType, contentTypeSerializeResult, visitedTypes, parentIsSearchable);
                    }

                    dependencies.Add(ReplaceLanguageModelType(specialType.Name) + searchableSuffix);
                }

                // A property typed exactly as ContentApiModel is referenced as IContent and is not
                // expanded.
                var typeName = isIContent ? ("IContent") : propertyType.GetPropertyDataTypeName();
                typeName = ReplaceLanguageModelType(typeName);
                if (isIContent)
                {
                    typeName = typeName.Contains("]") ? "[IContent]" : "IContent";
                }
                if (parentIsSearchable && isSpecialType && !isIContent)
                {
                    if (typeName.Contains("]"))
                    {
                        typeName = typeName.Replace("]", "Search]");
                    }
                    else
                    {
                        typeName = typeName +  "Search";
                    }
                }
                // In a Search variant, special-typed and string-assignable properties are
                // searchable. In a plain variant no property is searchable.
                var searchable = (!isSpecialType && typeof(string).IsAssignableFrom(propertyType.WithoutGeneric())) ? true : false;
                propertyTypeMetadata.Properties.Add(new PropertyValueTypeMetadata()
                                                        {
                                                            Name = property.Name,
                                                            Type = typeName,
                                                            Searchable = parentIsSearchable && (isSpecialType || searchable)
                                                        });

            }, null);

            AddTypeToCustomTypeList(propertyTypeMetadata.Name, propertyTypeMetadata, dependencies, contentTypeSerializeResult);
        }

        private void AddTypeToCustomTypeList(string name, PropertyTypeMetadata propertyTypeMetadata, IEnumerable<string> dependencies, ContentTypeSerializeResult contentTypeSerializeResult)
        {
            var metadataJson = JsonSerializer.Serialize(propertyTypeMetadata);
            // Names are unique and the first registration wins. The JSON of a duplicate is
            // serialized but discarded.
            if (!contentTypeSerializeResult.CustomPropertyTypeJsons.Select(x => x.Name).Contains(name))
            {
                contentTypeSerializeResult.CustomPropertyTypeJsons.Add(new CustomPropertyTypeModel { Name = name, Json = metadataJson, Dependencies = dependencies });
            }
        }

        private bool IsIgnored(PropertyInfo propertyInfo)
        {
            // Only the Newtonsoft.Json JsonIgnore attribute is checked. Reserved names are also
            // skipped.
            var demandToIgnore = propertyInfo.GetCustomAttributes().Any(x => x is Newtonsoft.Json.JsonIgnoreAttribute);
            if (demandToIgnore) return true;
            return _reservedNames.Contains(propertyInfo.Name);
        }

        /// <summary>
        /// Moves each type after the types it depends on; a dependency may be written bare or in
        /// list form "[Name]". For example, A→B, B→C with input [A,B,C] ends as [C,B,A].
        /// </summary>
        private IEnumerable<CustomPropertyTypeModel> SortCustomTypes(
            IEnumerable<CustomPropertyTypeModel> customProperties)
        {
            var sortableCustomProperties = customProperties.ToArray();

            for (var i = 0; i < sortableCustomProperties.Length; i++)
            {
                // The placed set stops endless swapping on cycles. If A and B depend on each
                // other, B moves ahead once, and A is never swapped back ahead of it.
                var placed = new HashSet<CustomPropertyTypeModel> { sortableCustomProperties[i] };
                for (var k = i + 1; k < sortableCustomProperties.Length; k++)
                {
                    if ((sortableCustomProperties[i].Dependencies.Contains(sortableCustomProperties[k].Name) || sortableCustomProperties[i].Dependencies.Contains("[" + sortableCustomProperties[k].Name + "]"))
                        && placed.Add(sortableCustomProperties[k]))
                    {
                        var buffer = sortableCustomProperties[i];
                        sortableCustomProperties[i] = sortableCustomProperties[k];
                        sortableCustomProperties[k] = buffer;
                        // Setting k to i restarts the scan right after the new occupant of
                        // position i, so its own dependencies are checked too.
                        k = i;
                    }
                }
            }

            return sortableCustomProperties;
        }

        /// <summary>
        /// Fills a block's property values in place and returns the same block. A null block, or
        /// one without a property collection, is returned unchanged.
        /// </summary>
        private object CreateBlockInstance(BlockData blockData)
        {
            if (blockData?.Property is null)
            {
                return blockData;
            }

            foreach (var propertyData in blockData.Property)
            {
                // Nested blocks are filled recursively. Other values are replaced only when a new
                // instance could be created.
                var instance = propertyData is IPropertyBlock
                    ? CreateBlockInstance((BlockData)propertyData.Value)
                    : propertyData.PropertyValueType.CreateInstance();

                if (instance != null)
                {
                    propertyData.Value = instance;
                }
            }

            return blockData;
        }

        private static PropertyDefinition GetPropertyDefinition(ContentType contentType, string propertyName)
        {
            // Matching is exact and case-sensitive. It returns null when there is no match and
            // throws if two definitions share the name.
            return contentType.PropertyDefinitions.SingleOrDefault(x => x.Name.Equals(propertyName));
        }

        /// <summary>
        /// Finds the value type of a property model. It uses the type of the flattened value when
        /// the model is flattenable, and otherwise the first generic argument of its
        /// PropertyModel&lt;,&gt; base. Any exception leaves the result null.
        /// </summary>
        private Type GetPropertyModelValueType(object propertyValue)
        {
            Type result = null;
            try
            {
                if (propertyValue is IFlattenableProperty flattenableProperty)
                {
                    result = flattenableProperty.Flatten()?.GetType();
                }

                if (result == null)
                {
                    // PropertyModel<,> has the reflection name "PropertyModel`2", so the match is
                    // on the generic definition's name, ignoring case.
                    result = propertyValue.GetType()
                                          .GetParentGenericTypes()
                                          ?.Where(t => !t.IsInterface)
                                          .SingleOrDefault(t => string.Equals(t.Name, typeof(PropertyModel<,>).Name, StringComparison.OrdinalIgnoreCase))
                                          ?.GetGenericArguments()[0];
                }
            }
            catch
            {
                // ignore
            }

            return result;
        }

        private bool IsSearchableBaseField(string fieldName)
        {
            return SearchableBaseFields.Contains(fieldName);
        }
        
        private  bool IsLanguageModel(string typeName)
        {
            // Matches the plain and the list form. Names such as ContentLanguageModel don't match,
            // so they are never renamed twice.
            return typeName == "LanguageModel" || typeName == "[LanguageModel]";
        }
        
        private string ReplaceLanguageModelType(string typeName)
        {
            if (!IsLanguageModel(typeName))
            {
                return typeName;
            }
            
            // For example, "[LanguageModel]" becomes "[ContentLanguageModel]".
            return typeName.Replace("LanguageModel", "ContentLanguageModel");
        }
    }
}
