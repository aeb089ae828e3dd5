/*
 * Converts a Content API model into nested dictionaries taken from the indexing scope, ready for
 * indexing. The public Transform starts at depth 0 and walks the model's own properties plus its
 * Properties entries. Each value goes through ConvertPropertyToDictionary, which recurses into
 * dictionaries, generic collections, nested content models and other objects. Every key is passed
 * through PropertyTransformer, which may rename it. Recursion stops once depth exceeds
 * SearchableSuffixMaxDepth, and values beyond that limit become null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using PropertyModel = EPiServer.ContentApi.Core.Serialization.Models.PropertyModel;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
	public class ContentApiModelTransformer
	{
		private readonly IContentTypeLoader _contentTypeLoader;
		private readonly IOptions<QueryOptions> _queryOptions;
		private readonly IOptions<ContentApiOptions> _contentApiOptions;
		private readonly PropertyTransformer _propertyTransformer;
		private readonly TypeModelResolver _typeModelResolver;

		public ContentApiModelTransformer(
			IContentTypeLoader contentTypeLoader,
			PropertyTransformer propertyTransformer,
			IOptions<QueryOptions> queryOptions,
			IOptions<ContentApiOptions> contentApiOptions,
			TypeModelResolver typeModelResolver)
		{
			_contentTypeLoader = contentTypeLoader;
			_queryOptions = queryOptions;
			_contentApiOptions = contentApiOptions;
			_propertyTransformer = propertyTransformer;
			_typeModelResolver = typeModelResolver;
		}

		/// <summary>
		/// Fills a scope-provided dictionary starting at depth 0, so top-level properties are
		/// converted at depth 1.
		/// </summary>
		public Dictionary<string, object> Transform(
			ContentIndexingScope scope,
			PropertyTransformerContext context,
			ContentType contentType,
			ContentApiModel contentApiModel)
		{
			var content = scope.GetDictionary();
			Transform(scope, context, content, contentType, contentApiModel, 0);
			return content;
		}

		private void Transform(
			ContentIndexingScope scope,
			PropertyTransformerContext parentContext,
			IDictionary<string, object> properties,
			ContentType contentType,
			IContentApiModel contentApiModel,
			int depth)
		{
			// With no content type, the target dictionary is left untouched; for a nested model
			// this yields an empty dictionary.
			if (contentType == null)
			{
				return;
			}

			// Combines the model's reflected properties with each custom entry of its Properties
			// dictionary. Custom entries get their CLR type from the content type definition.
			var propertiesList = contentApiModel.GetType().GetProperties(nameof(ContentApiModel.Properties))
				.Select(p => new { Name = p.Name, Value = p.GetValue(contentApiModel), Type = p.PropertyType })
				.Concat(contentApiModel.Properties.Select(p => new { Name = p.Key, p.Value, Type = ResolveContentApiModelCustomPropertyType(contentType, p.Key) }));

			foreach (var contentProperty in propertiesList)
			{
				var value = contentProperty.Value;

				// Flattenable property models are replaced by their flattened value before
				// conversion.
				if (contentProperty.Value is IFlattenableProperty propertyModel)
				{
					value = propertyModel.Flatten();
				}

				var context = _propertyTransformer.CreateContext(parentContext, PropertyContainerType.ContentApiModel, contentType, contentProperty.Type, contentProperty.Name);
				var propName = contentProperty.Name;
				var propertyValue = ConvertPropertyToDictionary(scope, context, value, depth + 1);

				// The transformer may rename propName by ref, so the value is stored under the
				// final name. A later property with the same final name overwrites an earlier one.
				_propertyTransformer.Transform(context, ref propName, propertyValue);
				properties[propName] = propertyValue;
			}
		}

		/// <summary>
		/// Looks up the property definition by name and maps it to a model type. Xhtml properties
		/// resolve to IRichTextModel when RichTextFormat is Object or Html, and to string
		/// otherwise.
		/// </summary>
		private Type ResolveContentApiModelCustomPropertyType(ContentType contentType, string propName)
		{
			var contentApiModelTypeModel = _typeModelResolver.Resolve(contentType.PropertyDefinitions.FirstOrDefault(pd => pd.Name == propName)?.Type.DefinitionType)?.ModelType;
			var isRichTextFormat = _contentApiOptions.Value.RichTextFormat == RichTextFormat.Object || _contentApiOptions.Value.RichTextFormat == RichTextFormat.Html;

			if (contentApiModelTypeModel == typeof(XhtmlPropertyModel) && isRichTextFormat)
				return typeof(EPiServer.ContentApi.Core.Serialization.RichText.IRichTextModel);
			if (contentApiModelTypeModel == typeof(XhtmlPropertyModel) && !isRichTextFormat)
				return typeof(string);

			return contentApiModelTypeModel.ResolveOriginalTypeFromIPropertyModel();
		}

		internal object ConvertPropertyToDictionary(ContentIndexingScope scope, PropertyTransformerContext context, object value, int depth)
		{
			// With SearchableSuffixMaxDepth 3, a value reached at depth 4 is dropped as null.
			if (depth > _queryOptions.Value.SearchableSuffixMaxDepth)
			{
				return null;
			}

			if (value == null)
			{
				return null;
			}

			var type = value.GetType();

			// Types that are not special, plus plain object and object[], are returned unchanged
			// with no recursion.
			if (type.IsSpecialType() == false || type == typeof(object) || type == typeof(object[]))
			{
				return value;
			}

			if (type.IsSupportedDictionary())
			{
				var dictionary = scope.GetDictionary();

				// Keys that are not strings become null through the as cast. Entries whose
				// converted value is null are skipped rather than stored.
				foreach (var item in (dynamic)value)
				{
					var key = item.Key as string;
					var ctx = _propertyTransformer.CreateContext(context, PropertyContainerType.POCO, null, null, key);
					var propValue = ConvertPropertyToDictionary(scope, ctx, item.Value, depth + 1);

					_propertyTransformer.Transform(ctx, ref key, propValue);
					if (propValue != null)
					{
						dictionary.Add(key, propValue);
					}
				}

				return dictionary;
			}

			// Any remaining generic type is enumerated as a list. Null items are kept, and all
			// items share the parent context.
			if (type.IsGenericType)
			{
				var list = new List<object>();

				foreach (var item in (dynamic)value)
				{
					list.Add(ConvertPropertyToDictionary(scope, context, item, depth + 1));
				}

				return list;
			}

			if (value is ContentApiModel contentApiModel)
			{
				// The nested model's content type is matched by name against the last entry of its
				// ContentType list. If none matches, Transform returns an empty dictionary.
				var contentType = _contentTypeLoader.GetContentTypes().FirstOrDefault(m => m.Name == contentApiModel.ContentType.Last());

				return Transform(scope, null, contentType, contentApiModel, depth + 1);
			}

			var properties = scope.GetDictionary();

			// For inline blocks, the Properties member is excluded from the reflected walk.
			var ignoredProperties = value is InlineBlockPropertyModel
			  ? new[] { nameof(ContentApiModel.Properties) }
			  : Array.Empty<string>();

			type.ForEachProperty(property =>
			{
				var propValue = property.GetValue(value);
				// A property that returns the object itself is skipped, which prevents endless
				// recursion on self references.
				if (propValue != value)
				{
					var ctx = _propertyTransformer.CreateContext(context, PropertyContainerType.POCO, null, property.PropertyType, property.Name);
					var kvp = CreatePropertyKeyPair(scope, ctx, property.Name, propValue, depth);
					properties[kvp.Key] = kvp.Value;
				}
			}, ignoredProperties);

			return properties;
		}

		private Dictionary<string, object> Transform(
			ContentIndexingScope scope,
			PropertyTransformerContext context,
			ContentType contentType,
			ContentApiModel contentApiModel,
			int depth)
		{
			var properties = scope.GetDictionary();
			Transform(scope, context, properties, contentType, contentApiModel, depth);
			return properties;
		}

		/// <summary>
		/// The value's type is captured before the transformer runs, and the transformer may rename
		/// propertyName. Simple types are kept as is; everything else is converted one level
		/// deeper. A null value therefore stays null.
		/// </summary>
		private KeyValuePair<string, object> CreatePropertyKeyPair(
			ContentIndexingScope scope,
			PropertyTransformerContext context,
			string propertyName,
			object propertyValue,
			int depth)
		{
			var propType = propertyValue?.GetType();
			_propertyTransformer.Transform(context, ref propertyName, propertyValue);

			var isSimpleType = propType != null && propType.IsSimpleType();
			return new KeyValuePair<string, object>(propertyName, isSimpleType ? propertyValue : ConvertPropertyToDictionary(scope, context, propertyValue, depth + 1));
		}
	}
}
