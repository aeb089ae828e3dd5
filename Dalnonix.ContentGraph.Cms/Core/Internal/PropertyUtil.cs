/*
 * Decides, for one content property, whether it is searchable, indexed, ignored, required or gets
 * a type suffix. It combines the CMS property definitions of a content type, field conventions
 * from the convention repository, GraphPropertyAttribute and JsonIgnore on the model class, and
 * the configured type exclusions. In IsSearchable, values carried by a transformer context
 * override the plain arguments. Conventions are consulted before attributes, so a matching
 * convention hides any attribute on the same property.
 */
using System;
using System.Linq;
using System.Reflection;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;
using Dalnonix.ContentGraph.Cms.NetCore.Core;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Constants = Dalnonix.ContentGraph.Cms.Configuration.Internal.Constants;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    public class PropertyUtil : IPropertyUtil
    {
        /// <summary>
        /// Read through Value on every call, so the exclusion list is looked up each time a
        /// property is checked.
        /// </summary>
        private readonly IOptions<QueryOptions> _queryOptions;
        private readonly ConventionRepository _conventionRepository;

        public PropertyUtil(IOptions<QueryOptions> queryOptionsAccessor, ConventionRepository conventionRepository)
        {
            _queryOptions = queryOptionsAccessor;
            _conventionRepository = conventionRepository;
        }

        #region Core

        public string GetTypeName(params string[] typeNames)
        {
            // Concatenates the names with brackets removed, e.g. ("[String]", "List") gives
            // "StringList".
            return string.Join("", typeNames.Select(StripBrackets));
        }

        /// <summary>
        /// Drops the first and last character whenever the first is '[', without checking the last;
        /// an empty string makes the index read throw.
        /// </summary>
        private string StripBrackets(string propTypeName)
        {
            if (propTypeName[0] != '[')
            {
                return propTypeName;
            }

            var s = propTypeName;
            return s.Substring(1, s.Length - 1 - 1);
        }

        public bool IsSearchable(ContentType contentType, string propertyKey, PropertyTransformerContext context, object icontentPropertyValue)
        {
            // Context values win over the arguments whenever a context is given.
            propertyKey = context?.PropertyKey ?? propertyKey;
            contentType = context?.ContentType ?? contentType;

            // Grab the current indexing attribute metadata
            if ("Name".Equals(context?.PropertyPath, StringComparison.Ordinal))
            {
                return true;
            }

            if (contentType != null && (contentType.Base == ContentTypeBase.Media || contentType.Base == ContentTypeBase.Image || contentType.Base == ContentTypeBase.Video))
            {
                if (propertyKey.Equals("Content", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            // Mode precedence: the context's own mode for this property, then convention or
            // attribute, then the mode inherited from the enclosing context.
            var indexMetadataAction = (context?.ThisPropertyIndexingMode) ?? GetGraphPropertyAttributeAction(contentType, propertyKey);
            if (indexMetadataAction == null && context != null)
            {
                indexMetadataAction = context.CurrentIndexingMode;
            }

            var conventionAction = GetIndexingType(contentType, propertyKey);

            // Now ignored via attribute
            if (indexMetadataAction.HasValue && (indexMetadataAction == PropertyIndexingMode.Ignored || indexMetadataAction == PropertyIndexingMode.OutputOnly))
            {
                return false;
            }

            // With no context, null != true holds, so the CMS definition's Searchable flag
            // decides; a context flag of true short-circuits to true.
            var cmsSearchable = context?.CMSSearchable != true ?
                IsCMSSearchableSet(contentType, propertyKey) :
                context.CMSSearchable == true;

            // DataType from PropertyModel (models that implement IPropertyModel() - most custom types
            if (contentType == null)
            {
                var modelType = icontentPropertyValue?.GetType().ResolveOriginalTypeFromIPropertyModel();
                var isGenericList = modelType != null &&
                                      modelType.IsGenericType &&
                                      modelType.GetGenericArguments()[0].ResolveOriginalTypeFromIPropertyModel() ==
                                      typeof(string);
                var isString = modelType != null &&
                    modelType.IsSimpleType() &&
                    (icontentPropertyValue is string || modelType == typeof(string) || isGenericList);

                var specialType = modelType.IsSpecialType();
                var isTypeName = propertyKey == "__typename";
                return cmsSearchable && (modelType == null || (isString && !isTypeName) || specialType);
            }

            // A Searchable convention makes the property searchable even when the CMS definition
            // is not flagged.
            cmsSearchable = cmsSearchable || conventionAction == IndexingType.Searchable;

            return cmsSearchable;
        }


        /// <summary>
        /// if Searchable is passed set GetSearch to true
        /// </summary>
        /// <param name="contentType">Type of content</param>
        /// <param name="propertyKey">name of the property</param>
        /// <returns></returns>
        public bool IsCMSSearchableSet(ContentType contentType, string propertyKey)
        {
            // SingleOrDefault throws InvalidOperationException if two definitions share the name;
            // a null content type gives false.
            var column = contentType?.PropertyDefinitions.SingleOrDefault(x => x.Name == propertyKey);
            if (column == null)
            {
                return false;
            }

            var getSearch = column.Searchable;

            return getSearch;
        }

        public bool IsRequired(ContentType contentType, string propertyKey)
        {
            var column = contentType?.PropertyDefinitions.SingleOrDefault(x => x.Name == propertyKey);
            if (column == null)
            {
                return false;
            }

            var required = column.Required;

            return required;
        }

        public PropertyDefinition GetPropertyDefinition(ContentType contentType, string propertyName)
        {
            if (contentType == null)
            {
                return null;
            }

            var properties = contentType.PropertyDefinitions;
            if (properties == null)
            {
                return null;
            }

            // Matches ordinally, so "title" does not find "Title".
            var property = properties.SingleOrDefault(x => x.Name.Equals(propertyName, StringComparison.Ordinal));

            return property;
        }

        /// <summary>
        /// Setting the _type for this should be used on non-content data only. The MVC stack has a set of rules that are problematic for a persisted/static store.
        /// </summary>
        /// <param name="context">Property Context</param>
        /// <param name="propertyValue">Current value of the property</param>
        /// <returns></returns>
        public bool CanAddTypeSuffix(PropertyTransformerContext context, object propertyValue)
        {
            // If we have found content we don't suffix |ContentData| types
            if (context.PropertyType != null && context.PropertyType.IsCMSContentType)
            {
                return false;
            }

            // Uses the declared runtime type, else the value's type; when both are unknown the
            // property is still a suffix candidate.
            var t = context.PropertyType?.RuntimeType ?? propertyValue?.GetType();
            var propertyIsCandidateToBeTypeSuffixed = t?.IsSimpleType() ?? true;
            // Reserved underscore paths keep their name, even for simple types.
            var propertyHasReservedKeyWhichShouldNotBeTypeSuffixed =
                Constants.UnderscoreReservedFields.Contains(context.PropertyPath);
            var shouldAddTypeSuffix = propertyIsCandidateToBeTypeSuffixed && !propertyHasReservedKeyWhichShouldNotBeTypeSuffixed;

            return shouldAddTypeSuffix;
        }

        public PropertyIndexingMode? GetGraphPropertyAttributeAction(ContentType contentType, string propertyKey)
        {
            var conventionAction = GetIndexingType(contentType, propertyKey);
            if (conventionAction.HasValue)
            {
                // A convention ends the lookup: NotSearchable maps to OutputOnly, Queryable to
                // Default, and any other value to null, so the attribute is not read.
                switch (conventionAction)
                {
                    case IndexingType.NotSearchable:
                        return PropertyIndexingMode.OutputOnly;
                    case IndexingType.Queryable:
                        return PropertyIndexingMode.Default;
                    default:
                        return null;
                }
            }

            var propInfo = contentType?.ModelType?.GetProperty(propertyKey);
            if (propInfo == null)
            {
                return null;
            }

            // The last GraphPropertyAttribute found, including inherited ones, supplies the mode.
            return propInfo.GetCustomAttributes<GraphPropertyAttribute>(true)?.LastOrDefault()?.Mode;
        }

        public bool IsSkipped(ContentType contentType, string propertyKey)
        {
            // Only OutputOnly counts as skipped; a property in Ignored mode is still reported as
            // indexed by IsIndexed.
            return GetGraphPropertyAttributeAction(contentType, propertyKey) == PropertyIndexingMode.OutputOnly;
        }

        public bool IsIndexed(ContentType contentType, string propertyKey)
        {
            return !IsSkipped(contentType, propertyKey);
        }

        public bool IsIgnored(ContentPropertyWrapper contentPropertyWrapper)
        {
            // If we have reflection information, use it for checking if JsonIgnore is used
            if (contentPropertyWrapper.PropInfo != null)
            {
                return IsIgnored(contentPropertyWrapper.PropInfo);
            }

            return IsIgnored(contentPropertyWrapper.Name, contentPropertyWrapper.PropertyType);
        }


        public bool IsIgnored(PropertyInfo propertyInfo)
        {
            // Always exclude [JsonIgnore]
            var shouldBeIgnored = propertyInfo.GetCustomAttributes().Any(x => x is JsonIgnoreAttribute);

            return shouldBeIgnored || IsIgnored(propertyInfo.Name, propertyInfo.PropertyType);
        }

        public bool IsXhtmlStringField(ContentType contentType, string propertyKey)
        {
            // contentType must be non-null here; the match compares the property type's short name
            // only.
            var column = contentType.PropertyDefinitions.FirstOrDefault(p => p.Name == propertyKey);
            if (column == null)
            {
                return false;
            }

            return column.Type.Name == "XhtmlString";
        }

        private bool IsIgnored(string propName, Type propType)
        {
            // Always exclude reserved fields, or fetched types
            return Constants.ReservedNames.Contains(propName) ||
                   _queryOptions.Value.Exclude.IsTypeExcluded(propType);
        }

        #endregion
        private IndexingType? GetIndexingType(ContentType contentType, string propertyKey)
        {
            if (contentType != null && contentType.ModelType != null)
            {
                // Conventions are tried in the order returned, and the first one with a value for
                // the key wins.
                var conventions = _conventionRepository.GetFieldConventions(contentType.ModelType);
                if (conventions != null && conventions.Any())
                {
                    foreach (var conv in conventions)
                    {
                        var indexType = conv.GetIndexingType(propertyKey);
                        if (indexType.HasValue)
                        {
                            return indexType;
                        }
                    }
                }
            }
            return null;
        }
    }
}
