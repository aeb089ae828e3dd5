/*
 * Decides how CMS properties are treated when content is indexed to the graph: whether a property
 * is searchable, skipped or ignored, and how compound type names are built. Searchability comes
 * first from the transformer context, then from a GraphPropertyAttribute on the model's CLR
 * property, and then from the property definition's Searchable flag. Ignore checks combine
 * JsonIgnore, reserved names and the type exclusions in QueryOptions.
 */
using System;
using System.Linq;
using System.Reflection;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Configuration.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Constants = Dalnonix.ContentGraph.Cms.Configuration.Internal.Constants;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    public class PropertyUtil : IPropertyUtil
    {
        private readonly IOptions<QueryOptions> _queryOptions;

        public PropertyUtil(IOptions<QueryOptions> queryOptionsAccessor)
        {
            _queryOptions = queryOptionsAccessor;
        }

        public string GetContentBlockTypeName(ContentType contentType, global::EPiServer.ContentApi.Core.Serialization.Models.BlockPropertyModel blockPropertyModel)
        {
            var propTypeName = contentType.Name;
            // The content type name is followed by the item type, each with its brackets stripped;
            // for example "ArticlePage" and "[TeaserBlock]" give "ArticlePageTeaserBlock".
            return GetTypeName(new[] { propTypeName, blockPropertyModel.PropertyItemType });
        }

        public string GetTypeName(params string[] typeNames)
        {
            return string.Join("", typeNames.Select(StripBrackets));
        }

        private string StripBrackets(string propTypeName)
        {
            // Only the first character is checked, and a bracketed name loses its first and last
            // characters, so "[Text]" becomes "Text". The name must be non-empty.
            if (propTypeName[0] != '[')
            {
                return propTypeName;
            }

            return propTypeName.Substring(1, propTypeName.Length - 2);
        }

        public bool IsSearchable(ContentType contentType, string propertyKey, global::Dalnonix.ContentGraph.Cms.NetCore.Core.Internal.PropertyTransformerContext context, object icontentPropertyValue)
        {
            // Values from the transformer context, when present, take precedence over the explicit
            // arguments.
            propertyKey = context?.PropertyKey ?? propertyKey;
            contentType = context?.ContentType ?? contentType;
           
            // Base fields listed by the serializer are searchable before any attribute or flag is
            // consulted.
            if (ContentTypeSerializer.SearchableBaseFields.Contains(context?.PropertyPath))
            {
                return true;
            }
				
            if (contentType != null)
            {
                // For media, image and video types, the Content property is searchable at this
                // point.
                if (contentType.Base == ContentTypeBase.Media || contentType.Base == ContentTypeBase.Image || contentType.Base == ContentTypeBase.Video)
                {
                    if (propertyKey.Equals("Content"))
                    {
                        return true;
                    }
                }
            }

            // The mode comes from the context's own mode, then from the model property's
            // GraphPropertyAttribute, then from the context's current mode, and stays null when
            // none of them gives one.
            var propertyIndexingMode = context?.ThisPropertyIndexingMode ?? GetGraphPropertyAttributeAction(contentType, propertyKey)
                                           ?? context?.CurrentIndexingMode;

            //do not index if the attribute is skipped
            if (propertyIndexingMode == PropertyIndexingMode.OutputOnly || propertyIndexingMode == PropertyIndexingMode.Default)
            {
                return false;
            }

            // The context's CMSSearchable flag overrides the Searchable flag of the property
            // definition.
            var isCMSSearchable = context?.CMSSearchable ?? IsCMSSearchableSet(contentType, propertyKey);
            
            // Outside any container the value's type narrows the answer; with a container, or
            // without a context, the flag alone decides.
            if (context != null && context.ContainerType == ContainerType.None)
            {
                var propType = icontentPropertyValue?.GetType().ResolveOriginalTypeFromIPropertyModel();
                // True for a generic type whose first type argument resolves to string, such as a
                // list of strings.
                var isList = propType != null && propType.IsGenericType && propType.GetGenericArguments()[0].ResolveOriginalTypeFromIPropertyModel().Equals(typeof(string));
                var isStringFlat = propType != null && propType.IsSimpleType() && (icontentPropertyValue is string || propType == typeof(string) || isList);
                var isSpecialType = propType.IsSpecialType();
                var isElementTypeField = propertyKey.Equals("__typename");

                if (isCMSSearchable)
                {
                    // && binds tighter than ||, so this is true when the value is null, when it is
                    // string-like and the key is not "__typename", or when the type is special.
                    // For example, a string Title gives true, and an int gives false unless it is
                    // special.
                    return (propType == null || isStringFlat && !isElementTypeField) || isSpecialType;
                }

                return false;
            }

            return isCMSSearchable;
        }

        public bool IsCMSSearchableSet(ContentType contentType, string propertyKey)
        {
            // SingleOrDefault throws if two definitions share the name; a missing type,
            // definitions list or property gives false.
            var prop = contentType?.PropertyDefinitions?.SingleOrDefault(x => x.Name == propertyKey);

            if (prop == null)
            {
                return false;
            }

            return prop.Searchable;
        }

        public global::EPiServer.DataAbstraction.PropertyDefinition? GetPropertyDefinition(ContentType? contentType,
            string propertyName)
        {
            return contentType?.PropertyDefinitions?.SingleOrDefault(x => x.Name.Equals(propertyName));
        }

        public bool CanAddTypeSuffix(global::Dalnonix.ContentGraph.Cms.NetCore.Core.Internal.PropertyTransformerContext context, object propertyValue)
        {
            // The context's declared type is preferred over the value's runtime type, and an
            // unknown type counts as simple. The context must not be null, and reserved underscore
            // fields never get a suffix.
            var propertyType = context.PropertyType ?? propertyValue?.GetType();
            var isSimpleType = propertyType == null || propertyType.IsSimpleType();
            var isReservedField = Constants.UnderscoreReservedFields.Contains(context.PropertyPath);

            return isSimpleType && !isReservedField;
        }

        public PropertyIndexingMode? GetGraphPropertyAttributeAction(ContentType? contentType, string propertyKey)
        {
            // Returns null when there is no model type, no public property of that name, or no
            // attribute on it.
            var contentTypeModelType = contentType?.ModelType;

            if (contentTypeModelType == null)
            {
                return null;
            }

            var propInfo = contentTypeModelType.GetProperty(propertyKey);

            if (propInfo == null)
            {
                return null;
            }

            // Inherited attributes are included, and when there are several, the last one's mode
            // is used.
            var customAttributes = propInfo.GetCustomAttributes<GraphPropertyAttribute>(true);

            if (customAttributes == null)
            {
                return null;
            }
            return customAttributes.LastOrDefault()?.Mode;

        }

        public bool IsSkipped(ContentType contentType, string propertyKey)
        {
            // Only OutputOnly counts as skipped, so Default still counts as indexed here.
            return GetGraphPropertyAttributeAction(contentType, propertyKey) == PropertyIndexingMode.OutputOnly;
        }

        public bool IsIndexed(ContentType contentType, string propertyKey)
        {
            return !IsSkipped(contentType, propertyKey);
        }

        public bool IsIgnored(ContentPropertyWrapper contentPropertyWrapper)
        {
            // A wrapper that has a PropertyInfo is also checked for JsonIgnore; otherwise only its
            // name and type are checked.
            if (contentPropertyWrapper.PropInfo != null)
            {
                return IsIgnored(contentPropertyWrapper.PropInfo);
            }

            return IsIgnored(contentPropertyWrapper.Name, contentPropertyWrapper.PropertyType);
        }

        public bool IsIgnored(PropertyInfo propertyInfo)
        {
            return propertyInfo.GetCustomAttributes().Any(x => x is JsonIgnoreAttribute) || IsIgnored(propertyInfo.Name, propertyInfo.PropertyType);
        }

        public bool IsXhtmlStringField(ContentType contentType, string propertyKey)
        {
            // Unlike the other lookups, this one needs contentType to be non-null, and it matches
            // on the definition type's name.
            var prop = contentType.PropertyDefinitions.FirstOrDefault(p => p.Name == propertyKey);

            if (prop == null)
            {
                return false;
            }

            return prop.Type.Name == "XhtmlString";
        }

        private bool IsIgnored(string propName, Type? propType)
        {
            // The options are read through Value on every call; a reserved name or a type excluded
            // by the options marks the property as ignored.
            return Constants.ReservedNames.Contains(propName) || _queryOptions.Value.Exclude.IsTypeExcluded(propType);
        }
    }
}
