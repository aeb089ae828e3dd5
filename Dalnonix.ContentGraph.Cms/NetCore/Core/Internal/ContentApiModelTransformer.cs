/*
 * Converts a content API model into a tree of dictionaries and lists by recursing through
 * dictionaries, collections, nested content models and plain objects. The public Transform starts
 * at depth 0 with an empty stack of content references. The private Transform merges the model's
 * declared properties with its Properties bag, drops fields named by the type's first field
 * convention, and passes each value to ConvertPropertyToDictionary. That method picks a branch by
 * runtime type and calls back into Transform for nested models, sharing the same stack so a model
 * already on the current path is skipped. Each level adds one to the depth, and values deeper than
 * SearchableSuffixMaxDepth become null.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

using Castle.Core.Internal;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetCore.ConventionsApi;
using NetCore.Core.Interfaces;
using System.Collections;
using System.Reflection;
using Cms.Configuration;
using Cms.Core.Internal;
using Extensions.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

public class ContentApiModelTransformer
{
	private readonly IContentTypeLoader _contentTypeLoader;
	private readonly IOptions<QueryOptions> _queryOptions;
	private readonly PropertyTransformer _propertyTransformer;
	private readonly ICustomPropertyTypeResolver _customPropertyTypeResolver;
	private readonly ConventionRepository _conventionRepository;
	private readonly ILogger<ContentApiModelTransformer> _logger;

	/// <summary>
	/// The convention repository and custom property type resolver come from the container;
	/// GetRequiredService throws if either is not registered.
	/// </summary>
	public ContentApiModelTransformer(IContentTypeLoader contentTypeLoader, PropertyTransformer propertyTransformer, IOptions<QueryOptions> queryOptions, IServiceProvider serviceProvider, ILogger<ContentApiModelTransformer> logger)
		: this(contentTypeLoader, propertyTransformer, queryOptions,
			serviceProvider.GetRequiredService<ICustomPropertyTypeResolver>(), serviceProvider.GetRequiredService<ConventionRepository>(), logger)
	{
	}

	/// <summary>
	/// Takes every dependency directly, without a service provider.
	/// </summary>
	internal ContentApiModelTransformer(
		IContentTypeLoader contentTypeLoader,
		PropertyTransformer propertyTransformer,
		IOptions<QueryOptions> queryOptions,
		ICustomPropertyTypeResolver customPropertyTypeResolver,
		ConventionRepository conventionRepository,
		ILogger<ContentApiModelTransformer> logger)
	{
		_contentTypeLoader = contentTypeLoader;
		_queryOptions = queryOptions;
		_propertyTransformer = propertyTransformer;
		_customPropertyTypeResolver = customPropertyTypeResolver;
		_conventionRepository = conventionRepository;
		_logger = logger;
	}

	/// <summary>
	/// If contentType is null, the private Transform returns at once and the scope dictionary comes
	/// back unfilled.
	/// </summary>
	public Dictionary<string, object> Transform(ContentIndexingScope scope, PropertyTransformerContext context, ContentType contentType, ContentApiModel contentApiModel)
	{
		var properties = scope.GetDictionary();
		var contentModelReferences = new Stack<ContentReference>();
		Transform(scope, context, properties, contentType, contentApiModel, 0, contentModelReferences);
		return properties;
	}

	internal object? ConvertPropertyToDictionary(ContentIndexingScope scope, PropertyTransformerContext context, object? value, int depth, Stack<ContentReference> contentModelReferences)
	{
		// With a maximum depth of 3, a value reached at depth 4 becomes null and is later stored
		// as a null entry.
		if (depth > _queryOptions.Value.SearchableSuffixMaxDepth)
		{
			return null;
		}

		if (value == null)
		{
			return null;
		}

		Type type = value.GetType();
		// Values that IsSpecialType rejects, and plain object or object[] values, are returned
		// unchanged.
		if (!type.IsSpecialType() || type == typeof(object) || type == typeof(object[]))
		{
			return value;
		}

		if (type.IsSupportedDictionary())
		{
			Dictionary<string, object?> properties = scope.GetDictionary();
			foreach (dynamic entry in (IEnumerable)value)
			{
				var childValue = entry.Value;

				// A key that is not a string becomes null here.
				string key = entry.Key as string;

				var childContext = _propertyTransformer.CreateContext(context, PropertyContainerType.POCO, null, null, key);
				if (_conventionRepository.IsPropertyExcluded(childContext.ContentType, key))
				{
					continue;
				}

				var convertedValue = ConvertPropertyToDictionary(scope, childContext, childValue, depth + 1, contentModelReferences);
				_propertyTransformer.Transform(childContext, ref key, convertedValue);
				// Unlike the list branch, entries whose converted value is null are left out of
				// the dictionary.
				if (convertedValue != null)
				{
					properties.Add(key, convertedValue);
				}
			}
			return properties;
		}

		// This runs after the dictionary check, so supported dictionaries never reach it. Items
		// keep the parent's context, and null results stay in the list so positions line up.
		if (type.IsGenericType || type.IsArray)
		{
			var properties = new List<object?>();
			foreach (dynamic childValue in (IEnumerable)value)
			{
				properties.Add(ConvertPropertyToDictionary(scope, context, childValue, depth + 1, contentModelReferences));
			}
			return properties;
		}

		if (value is ContentApiModel childModel)
		{
			// The model's content type is matched by name against the last entry of its
			// ContentType list. If nothing matches, Transform gets null and returns an unfilled
			// dictionary.
			var childContentType = _contentTypeLoader.GetContentTypes(false).FirstOrDefault(m => m.Name == childModel.ContentType.Last());
			return Transform(scope, null, childContentType, childModel, depth + 1, contentModelReferences);
		}

		// transform using reflection
		var reflectedProperties = scope.GetDictionary();
		// An inline block's Properties member is left out of the reflection walk.
		var excludedProperties = value is InlineBlockPropertyModel inlineBlockModel ? new[] { nameof(inlineBlockModel.Properties) } : Array.Empty<string>();

		type.ForEachProperty(property =>
		{
			var childValue = property.GetValue(value);
			// Both sides are typed object, so this is a reference check. It skips a property that
			// returns the instance itself, which would otherwise recurse on the same object until
			// the depth limit.
			if (childValue == value)
			{
				return;
			}

			var childContext = _propertyTransformer.CreateContext(context, PropertyContainerType.POCO, null, new PropertyType(property.PropertyType), property.Name);
			var (key, propertyValue) = CreatePropertyKeyPair(scope, childContext, property.Name, childValue, depth, contentModelReferences);
			// Assigning through the indexer means a later property overwrites an earlier one if
			// they end up with the same key.
			reflectedProperties[key] = propertyValue;
		}, excludedProperties);

		return reflectedProperties;
	}

	private Dictionary<string, object?> Transform(ContentIndexingScope scope, PropertyTransformerContext context, ContentType contentType, ContentApiModel contentApiModel, int depth, Stack<ContentReference> contentModelReferences)
	{
		var properties = scope.GetDictionary();
		Transform(scope, context, properties, contentType, contentApiModel, depth, contentModelReferences);
		return properties;
	}

	private void Transform(
		ContentIndexingScope scope,
		PropertyTransformerContext? context,
		IDictionary<string, object?> properties,
		ContentType contentType,
		IContentApiModel contentApiModel,
		int depth,
		Stack<ContentReference> contentReferences)
	{
		if (contentType == null!)
		{
			return;
		}

		// A null Name is replaced by an empty string only when the model is a writable
		// ContentApiModel.
		if (contentApiModel.Name == null)
		{
			if (contentApiModel is ContentApiModel writeableModel)
				writeableModel.Name = string.Empty;
		}

		var currentContentReference = contentApiModel.ContentLink.ToContentReference();
		// Only references with a positive ID and a WorkID of at least 0 are tracked, so a model
		// with ID 0 never takes part in cycle detection.
		bool isValidCurrentContentReference = currentContentReference.ID > 0 && currentContentReference.WorkID > -1;
		if (isValidCurrentContentReference)
		{
			// Prevent further processing if this content was already processed.
			if (contentReferences.Contains(currentContentReference, ContentReferenceComparer.IgnoreVersion))
			{
				_logger.LogInformation("Possible circular reference detected with {ContentReference} when transforming model. The path is {Path}.", currentContentReference, string.Join(", ", contentReferences));
				return;
			}

			// The stack holds only the path from the root to the current model. The same item
			// linked from two sibling branches is therefore transformed twice; only a link back to
			// an ancestor is stopped.
			contentReferences.Push(currentContentReference);
		}

		var props = contentApiModel.GetType().GetProperties(nameof(ContentApiModel.Properties))
			.Select(p => new AdhocPropertyInfo
			{
				Name = p.Name,
				Value = p.GetValue(contentApiModel)!,
				Type = new PropertyType(p.PropertyType)
			});
		// Bag entries whose key matches a declared property are dropped in favour of the declared
		// value. Because props is lazy, each Any call runs the reflection query again.
		var customProperties = contentApiModel.Properties
			.Where(x => !props.Any(p => p.Name == x.Key))
			.Select(x => new AdhocPropertyInfo
			{
				Name = x.Key,
				Value = x.Value!,
				Type = _customPropertyTypeResolver.ResolveCustomPropertyType(contentType, x.Key)
			});
		var allProperties = props.Concat(customProperties);

		allProperties = FilterPropertiesByConventions(contentType, allProperties);

		foreach (AdhocPropertyInfo property in allProperties)
		{
			var targetValue = property.Value;
			// A flattenable value is replaced by its flattened form before conversion.
			if (targetValue is IFlattenableProperty flattenable)
			{
				targetValue = flattenable.Flatten();
			}

			var innerContext = _propertyTransformer.CreateContext(context, PropertyContainerType.ContentApiModel, contentType, property.Type, property.Name);

			var name = property.Name;
			var convertedValue = ConvertPropertyToDictionary(scope, innerContext, targetValue, depth + 1, contentReferences);
			// The transformer receives the key by reference, so the stored key is whatever name it
			// leaves behind.
			_propertyTransformer.Transform(innerContext, ref name, convertedValue);
			properties[name] = convertedValue;
		}

		if (isValidCurrentContentReference)
		{
			// This pop pairs with the push above so that the parent's siblings don't see this
			// model as an ancestor.
			contentReferences.TryPop(out _);
		}
	}

	/// <summary>
	/// Only the first field convention for the model type is consulted. If there are none, the
	/// properties pass through unfiltered.
	/// </summary>
	private IEnumerable<AdhocPropertyInfo> FilterPropertiesByConventions(ContentType contentType, IEnumerable<AdhocPropertyInfo> props)
	{
		var filteredProps = props;

		var fieldsConvention = _conventionRepository.GetFieldConventions(contentType.ModelType);
		if (fieldsConvention.IsNullOrEmpty())
		{
			return filteredProps;
		}

		var firstConvention = fieldsConvention.First();
		var excludedFields = firstConvention.GetExcludedFields();

		filteredProps = props.Where(prop => !excludedFields.Contains(prop.Name));

		return filteredProps;
	}

	/// <summary>
	/// Here the transformer sees the raw value before conversion, whereas the other branches pass
	/// it the converted one. Callers pass their own depth, so a property of an object reached at
	/// depth 2 is converted at depth 3.
	/// </summary>
	private KeyValuePair<string, object?> CreatePropertyKeyPair(ContentIndexingScope scope, PropertyTransformerContext context, string propertyName, object? propertyValue, int depth, Stack<ContentReference> contentModelReferences)
	{
		var propertyType = propertyValue?.GetType();
		_propertyTransformer.Transform(context, ref propertyName, propertyValue);

		bool isSimpleType = propertyType != null && propertyType.IsSimpleType();

		return new KeyValuePair<string, object?>(propertyName, isSimpleType ? propertyValue : ConvertPropertyToDictionary(scope, context, propertyValue, depth + 1, contentModelReferences));
	}

	/// <summary>
	/// Gives declared properties and bag entries a single shape of name, property type and value,
	/// so both can be filtered and converted the same way.
	/// </summary>
	private class AdhocPropertyInfo
	{
		public string Name { get; init; } = "";
		public PropertyType Type { get; init; } = null!;
		public object Value { get; init; } = null!;
	}
}
