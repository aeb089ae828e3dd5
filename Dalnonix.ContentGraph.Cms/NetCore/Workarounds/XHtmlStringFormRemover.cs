/*
 * Removes embedded form blocks from rich-text values when content is converted for indexing.
 * HandleFormInXhtmlStringIssue dispatches on the property's runtime type. For blocks, block lists,
 * content areas and content area items, it walks each block's properties and calls itself again,
 * so nested rich text at any depth is reached. Changes are made on writable clones or newly built
 * properties. A fragment counts as a form when its linked content loads from the repository and
 * implements the forms container interface.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Core.Html.StringParsing;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.SpecializedProperties;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.Workarounds;

internal class XHtmlStringFormRemover
{
    private readonly IOptions<ContentApiOptions> _cdOptionsAccessor;
    private readonly IContentRepository _contentRepo;

    public XHtmlStringFormRemover(
        IOptions<ContentApiOptions> cdOptionsAccessor,
        IContentRepository contentRepo)
    {
        _cdOptionsAccessor = cdOptionsAccessor;
        _contentRepo = contentRepo;
    }

    public PropertyData HandleFormInXhtmlStringIssue(PropertyData propertyData, ConverterContext contentMappingContext)
    {
        var isForIndexing = contentMappingContext is ContentGraphConverterContext;

        // Only the Content Graph converter context marks an indexing run; any other context, or
        // the SOLR rich-text format, gets the property back untouched.
        if (_cdOptionsAccessor.Value.RichTextFormat == RichTextFormat.SOLR || !isForIndexing)
            return propertyData;

        if (propertyData is PropertyXhtmlString propertyXhtmlString)
            propertyData = RemoveFormsFromXhtmlStringProperty(propertyXhtmlString);

        if (propertyData is PropertyCollection<XhtmlString> xhtmlstringListProperty)
            propertyData = RemoveFormsFromXhtmlStringListProperty(xhtmlstringListProperty);

        if (propertyData is PropertyContentArea propContentArea)
            propertyData = RemoveFormsFromXhtmlStringFieldsInInlineBlocksInContentArea(propContentArea, contentMappingContext);

        if (propertyData is PropertyContentAreaItem propContentAreaItem)
            propertyData = RemoveFormsFromXhtmlStringFieldsInInlineBlockInContentAreaItem(propContentAreaItem, contentMappingContext);

        if (propertyData is PropertyBlock propertyBlock)
            propertyData = RemoveFormsFromXhtmlStringFieldsInBlockProperty(propertyBlock, contentMappingContext);

        if (IsBlockListProperty(propertyData))
        {
            var propertyCollection = propertyData as PropertyCollection;
            propertyData = RemoveFormsFromXhtmlStringFieldsInBlockListProperty(propertyCollection, contentMappingContext);
        }

        return propertyData;
    }

    private PropertyData RemoveFormsFromXhtmlStringFieldsInBlockListProperty(
        PropertyCollection propertyCollection,
        ConverterContext context)
    {
        // A null ListValues is treated as empty, so the clone comes back with no changes.
        var propertyCollectionClone = propertyCollection.CreateWritableClone() as PropertyCollection;
        var blockList = propertyCollectionClone.ListValues ?? new List<object>();
        foreach (var blockItem in blockList)
        {
            var block = blockItem as BlockData;
            RemoveFormsFromXhtmlStringFieldsInBlock(block, context);
        }

        return propertyCollectionClone;
    }

    /// <summary>
    /// True only for a generic type whose definition is assignable to PropertyCollection and whose
    /// first type argument is BlockData or derives from it; PropertyCollection&lt;XhtmlString&gt;
    /// fails the last test.
    /// </summary>
    private static bool IsBlockListProperty(PropertyData propertyData)
    {
        var type = propertyData.GetType();
        if (!type.IsGenericType)
        {
            return false;
        }

        var typeDefinition = type.GetGenericTypeDefinition();
        if (!typeDefinition.IsAssignableTo(typeof(PropertyCollection)))
        {
            return false;
        }

        var genericArguments = type.GetGenericArguments();
        var propertyItemType = genericArguments[0];

        return propertyItemType.IsAssignableTo(typeof(BlockData));
    }

    private PropertyData RemoveFormsFromXhtmlStringFieldsInBlockProperty(
        PropertyBlock propertyBlock,
        ConverterContext context)
    {
        var propertyBlockClone = propertyBlock.CreateWritableClone();
        RemoveFormsFromXhtmlStringFieldsInBlock(propertyBlockClone.Value as BlockData, context);
        return propertyBlockClone;
    }

    /// <summary>
    /// Edits the block in place: each property goes back through HandleFormInXhtmlStringIssue and
    /// only the resulting Value is written back, so the block keeps its own PropertyData objects.
    /// Callers pass blocks taken from clones.
    /// </summary>
    private void RemoveFormsFromXhtmlStringFieldsInBlock(BlockData block,
        ConverterContext context)
    {
        foreach (var propName in block.Property.Keys)
        {
            var propertyDatum = block.Property[propName];
            block.Property[propName].Value =
                HandleFormInXhtmlStringIssue(propertyDatum, context).Value;
        }
    }

    private PropertyData RemoveFormsFromXhtmlStringProperty(
        PropertyXhtmlString propertyXhtmlString)
    {
        var defId = propertyXhtmlString.PropertyDefinitionID;
        var xhtmlString = propertyXhtmlString.XhtmlString;
        xhtmlString = RemoveFormContentsFromXHtmlString(xhtmlString);

        return new PropertyXhtmlString { Value = xhtmlString, PropertyDefinitionID = defId };
    }

    private PropertyData RemoveFormsFromXhtmlStringListProperty(
        PropertyCollection<XhtmlString> xhtmlstringListProperty)
    {
        // A null list is returned as is; otherwise each entry is cleaned into a new LongString
        // collection with the same definition ID.
        if (xhtmlstringListProperty.Value == null)
            return xhtmlstringListProperty;

        var defId = xhtmlstringListProperty.PropertyDefinitionID;
        var xhtmlStringList = (xhtmlstringListProperty.Value as IEnumerable<XhtmlString>)
            ?.Select(RemoveFormContentsFromXHtmlString)
            .ToList();

        return new PropertyCollection<XhtmlString>(PropertyDataType.LongString, xhtmlStringList) { PropertyDefinitionID = defId };
    }

    private PropertyContentArea RemoveFormsFromXhtmlStringFieldsInInlineBlocksInContentArea(PropertyContentArea propContentArea, ConverterContext context)
    {
        // Non-ContentArea values are returned unchanged; otherwise each item is cleaned and copied
        // into a new ContentArea, and the new property keeps only the original Name.
        if (propContentArea.Value is not ContentArea contentArea)
        {
            return propContentArea;
        }

        var contentAreaItems = contentArea
            .Items
            .Select(item => RemoveFormsFromXhtmlStringFieldsInInlineBlockInContentAreaItem(item, context));

        var updatedContentArea = new ContentArea();
        foreach (var item in contentAreaItems)
        {
            updatedContentArea.Items.Add(item);
        }

        return new PropertyContentArea { Name = propContentArea.Name, Value = updatedContentArea };
    }

    private PropertyContentAreaItem RemoveFormsFromXhtmlStringFieldsInInlineBlockInContentAreaItem(PropertyContentAreaItem propContentAreaItem, ConverterContext context)
    {
        var item = propContentAreaItem.Value as ContentAreaItem;
        return new PropertyContentAreaItem
        {
            Name = propContentAreaItem.Name,
            Value = RemoveFormsFromXhtmlStringFieldsInInlineBlockInContentAreaItem(item, context)
        };
    }

    private ContentAreaItem RemoveFormsFromXhtmlStringFieldsInInlineBlockInContentAreaItem(ContentAreaItem item, ConverterContext context)
    {
        // Null items, and items without an inline block, come back unchanged; the rest are cloned
        // before their inline block is edited.
        if (item is null || item.InlineBlock is null)
            return item;

        var clonedItem = item.CreateWritableClone();
        RemoveFormsFromXhtmlStringFieldsInBlock(clonedItem.InlineBlock, context);

        return clonedItem;
    }

    private XhtmlString RemoveFormContentsFromXHtmlString(
        XhtmlString xhtmlString)
    {
        if (xhtmlString == null)
            return null;

        // Null gives null, and a string with no fragments returns the same instance; only
        // otherwise is a writable clone made and edited.
        if (xhtmlString.Fragments == null || xhtmlString.Fragments.Count == 0)
            return xhtmlString;

        xhtmlString = xhtmlString.CreateWritableClone();

        // Matches are collected into a list first, so the fragment collection is not changed while
        // being enumerated.
        var resolvedFormFragments = xhtmlString.Fragments
            .Where(fragment => fragment is ContentFragment contentFragment && IsFormContentFragment(contentFragment))
            .ToList();

        foreach (var fragment in resolvedFormFragments)
            xhtmlString.Fragments.Remove(fragment);

        return xhtmlString;
    }

    private bool IsFormContentFragment(ContentFragment fragment)
    {
        var contentLink = fragment.ContentLink;
        // Content that cannot be loaded is not treated as a form, so its fragment stays.
        return _contentRepo.TryGet(contentLink, out IContent content) && IsFormContent(content);
    }

    private static bool IsFormContent(IContent content)
    {
        // Matching by full name works without a type reference to the interface; any content type
        // implementing it counts as a form.
        var formContainerBlockName = "EPiServer.Forms.Core.IFormContainerBlock";
        return content.GetType()
            .GetInterfaces()
            .Select(x => x.FullName)
            .Contains(formContainerBlockName);
    }
}
