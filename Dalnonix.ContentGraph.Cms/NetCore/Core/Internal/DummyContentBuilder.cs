/*
 * Builds a throwaway content instance of a given content type and fills it with placeholder
 * values, so that each property's runtime type can be read from a real object.
 * CreateDefaultContent gets a default instance of the type from the repository under the site
 * root. CreateDummy then walks its properties and sets a value on each. Block lists and single
 * blocks get dummies built recursively, content area items get a self-referencing item, and other
 * types get a created instance. A context cloned for each nested level bounds the recursion depth.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.Extensions.Logging;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Exceptions;
using ContentType = EPiServer.DataAbstraction.ContentType;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

/// <summary>
///     Creates simulated (dummy) content object which can be used for resolving properties (by fields or field types).
/// </summary>
public class DummyContentBuilder : IDummyContentBuilder
{
    /// <summary>
    /// These names are matched case-sensitively by Contains, so "Property" and "property" are
    /// separate entries and other casings are not excluded.
    /// </summary>
    private static readonly string[] _excludedProperties =
        { "Property", "property", "ContentLink", "PageLink", "Name", "ContentTypeID", "PageTypeID" };

    private readonly IContentRepository _contentRepository;
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly IPropertyUtil _propertyUtil;
    private readonly ServiceAccessor<SystemDefinition> _systemDefinition;
    private readonly ILogger<DummyContentBuilder> _logger;

    public DummyContentBuilder(IContentRepository contentRepo,
        IContentTypeRepository contentTypeRepo,
        IPropertyUtil propertyUtil,
        ServiceAccessor<SystemDefinition> systemDefinition,
        ILogger<DummyContentBuilder> logger)
    {
        _contentRepository = contentRepo;
        _contentTypeRepository = contentTypeRepo;
        _propertyUtil = propertyUtil;
        _systemDefinition = systemDefinition;
        _logger = logger;
    }

    /// <summary>
    ///     Creates default content of the given content type below the root page.
    /// </summary>
    private IContent CreateDefaultContent(int contentTypeID, string name)
    {
        // The dummy is created below the site root. It is then given a ContentLink built from only
        // the root page's ID.
        var rootRef = _systemDefinition()
            .RootPage;

        var content = _contentRepository.GetDefault<IContent>(rootRef, contentTypeID);

        var rootLink = new ContentReference(rootRef.ID);
        content.ContentLink = rootLink;
        content.Name = name;
        return content;
    }

    public IContent CreateDummy(ContentType contentType,
        DummyContentTypeContext context = null)
    {
        // A null context starts a fresh one. Nested calls always pass a cloned context one level
        // deeper.
        if (context == null)
        {
            context = new DummyContentTypeContext();
        }

        var content = CreateDefaultContent(contentType.ID, "dummy");
        // Properties come from both the CLR type and the property collection, minus the excluded
        // names and any that IPropertyUtil ignores.
        foreach (var property in content
                     .GetIContentProperties()
                     .Where(p => !_excludedProperties.Contains(p.Name)))
        {
            if (_propertyUtil.IsIgnored(property))
            {
                continue;
            }

            // A non-null result means the property is a generic enumerable of a block type, such
            // as List<TBlock>.
            var blockPropertyType = GetBlockContentType(property.PropertyType);
            object propertyValue = null;
            if (blockPropertyType != null)
            {
                var blockContentType = _contentTypeRepository.Load(blockPropertyType);
                if (blockContentType == null)
                {
                    //it's not always work in derived block type
                    PropertyDefinition def = contentType.PropertyDefinitions.FirstOrDefault(x =>
                        property.PropertyData?.PropertyDefinitionID == x.ID);
                    // If no definition has this property's id, the block type cannot be found, so
                    // the property is left unset.
                    if (def == null)
                    {
                        continue;
                    }

                    blockContentType = _contentTypeRepository.Load(def.Type.Name);
                }


                // Depth check example: with AllowedDeepLevels 2, a context at level 2 still builds
                // its nested block at level 3, because 2 > 2 is false. At level 3 the test 3 > 2
                // skips it, so nesting stops there.
                if (context.CurrentDeepLevels > context.AllowedDeepLevels)
                {
                    continue;
                }

                var newContext = context.Clone();
                newContext.CurrentDeepLevels++;


                // The block dummy is built recursively and placed as the only item of a List of
                // the block type, which is created through reflection.
                var propertyBlock = CreateDummy(blockContentType, newContext);
                var list = Activator.CreateInstance(typeof(List<>).MakeGenericType(blockPropertyType)) as IList;
                list.Add(propertyBlock);

                propertyValue = list;
            }
            else if (property.PropertyType == typeof(ContentAreaItem))
            {
                // A content area item that points at ContentReference.SelfReference, with empty
                // render settings, stands in for real content.
                propertyValue = new ContentAreaItem
                {
                    ContentLink = ContentReference.SelfReference, RenderSettings = new Dictionary<string, object>()
                };
            }
            else if (typeof(BlockData).IsAssignableFrom(property.PropertyType))
            {
                ContentType contentData;
                // When PropertyData is IContentData, its ContentTypeID selects the type to build.
                // Otherwise the declared property type does.
                if (property.PropertyData is IContentData contentDataData)
                {
                    var perTypeId = contentDataData.ContentTypeID;
                    contentData = _contentTypeRepository.Load(perTypeId);
                }
                else
                {
                    contentData = _contentTypeRepository.Load(property.PropertyType);
                }

                if (context.CurrentDeepLevels > context.AllowedDeepLevels)
                {
                    continue;
                }

                var newContext2 = context.Clone();
                newContext2.CurrentDeepLevels++;


                propertyValue = CreateDummy(contentData, newContext2);
            }
            else
            {
                propertyValue = property.PropertyType.CreateInstance();
            }

            // Only PropertySettingFailureException is caught. It is logged at debug level and the
            // loop moves on, while any other exception leaves CreateDummy.
            if (propertyValue != null)
            {
                try
                {
                    property.Value = propertyValue;
                }
                catch (PropertySettingFailureException propertySettingFailureException)
                {
                    if (_logger.IsEnabled(LogLevel.Debug))
                    {
                        _logger.LogDebug(propertySettingFailureException,
                            "Failed to set value for property {PropertyName} on content type {ContentTypeName}.",
                            property.Name, contentType.Name);
                    }
                }
            }
        }

        return content;
    }

    private static Type GetBlockContentType(Type propertyType)
    {
        // Walks up the base-type chain while the types stay generic. It returns the first generic
        // argument of the first type that implements IEnumerable and whose first argument derives
        // from BlockData. Example: List<TBlock> yields TBlock, while a non-generic type or
        // IEnumerable<string> yields null.
        while (propertyType != null && propertyType.IsGenericType)
        {
            var interfaces = propertyType.GetInterfaces();
            var tArg = propertyType.GetGenericArguments()[0];
            if (interfaces.Any(i => i == typeof(IEnumerable)) && typeof(BlockData).IsAssignableFrom(tArg))
            {
                return tArg;
            }

            propertyType = propertyType.BaseType;
        }

        return null;
    }
}
