/*
 * Strips embedded form blocks out of rich-text values before they go to the content graph, working
 * only when the Content API rich-text format is not Xhtml and the converter context is a graph
 * context. HandleFormInXhtmlStringIssue checks the property's kind and hands it to a matching
 * helper; the block, block-list, content-area and inline-block helpers call back into it for each
 * property of a nested block, so forms are removed at any nesting depth. Helpers return writable
 * clones or newly built properties, and the caller must use the returned property.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.Core;
using EPiServer.Core.Html.StringParsing;
using EPiServer.SpecializedProperties;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
    
public class XHtmlStringFormRemover
{
    private readonly IOptions<ContentApiOptions> _cdOptionsAccessor;
    private readonly IContentRepository _contentRepo;

    public XHtmlStringFormRemover(IOptions<ContentApiOptions> cdOptionsAccessor, IContentRepository contentRepo)
    {
        _cdOptionsAccessor = cdOptionsAccessor;
        _contentRepo = contentRepo;
    }

    public PropertyData HandleFormInXhtmlStringIssue(PropertyData propertyData, ConverterContext contentMappingContext)
    {
        // Nested calls pass the same context along, so this check gives the same answer at every
        // level.
        var isGraph = contentMappingContext is ContentGraphConverterContext;

        if (_cdOptionsAccessor.Value.RichTextFormat == RichTextFormat.Xhtml || !isGraph)
        {
            return propertyData;
        }

        // These checks are separate ifs, not else-ifs, and each one reassigns propertyData, so a
        // later check tests the replacement rather than the original.
        if ((propertyData as PropertyXhtmlString) is PropertyXhtmlString propertyXhtmlString)
        {
            propertyData = RemoveFormsFromXhtmlStringProperty(propertyXhtmlString);
        }

        if ((propertyData as PropertyCollection<XhtmlString>) is PropertyCollection<XhtmlString> xhtmlstringListProperty)
        {
            propertyData = RemoveFormsFromXhtmlStringListProperty(xhtmlstringListProperty);
        }

        if ((propertyData as PropertyContentArea) is PropertyContentArea propertyContentArea)
        {
            propertyData = RemoveFormsFromXhtmlStringFieldsInInlineBlocksInContentArea(propertyContentArea,
                contentMappingContext);
        }

        if ((propertyData as PropertyContentAreaItem) is PropertyContentAreaItem propertyContentAreaItem)
        {
            propertyData = RemoveFormsFromXhtmlStringFieldsInInlineBlockInContentAreaItem(propertyContentAreaItem,
                contentMappingContext);
        }

        if ((propertyData as PropertyBlock) is PropertyBlock propertyBlock)
        {
            propertyData = RemoveFormsFromXhtmlStringFieldsInBlockProperty(propertyBlock, contentMappingContext);
        }

        // Block lists are generic property collections, so they are found by reflection in
        // IsBlockListProperty rather than by a type pattern.
        if (IsBlockListProperty(propertyData))
        {
            var propertyCollection = propertyData as PropertyCollection;

            propertyData = RemoveFormsFromXhtmlStringFieldsInBlockListProperty(propertyCollection, contentMappingContext);
        }

        return propertyData;
    }

    private PropertyData RemoveFormsFromXhtmlStringFieldsInBlockListProperty(PropertyCollection propertyCollection,
        ConverterContext context)
    {
        // The blocks inside the clone are edited in place, so the clone is what gets returned.
        var writablePropertyCollection = propertyCollection.CreateWritableClone() as PropertyCollection;

        foreach (var listValue in writablePropertyCollection.ListValues ?? new List<object>())
        {
            var block = listValue as BlockData;
            RemoveFormsFromXhtmlStringFieldsInBlock(block, context);
        }

        return writablePropertyCollection;
    }

    private static bool IsBlockListProperty(PropertyData propertyData)
    {
        // True only for a generic type whose generic definition is assignable to
        // PropertyCollection and whose first type argument is a BlockData type;
        // PropertyCollection<XhtmlString> fails the second test.
        var type = propertyData.GetType();

        if (!type.IsGenericType)
        {
            return false;
        }

        return type.GetGenericTypeDefinition().IsAssignableTo(typeof(PropertyCollection)) &&
               type.GetGenericArguments()[0].IsAssignableTo(typeof(BlockData));
    }

    private PropertyData RemoveFormsFromXhtmlStringFieldsInBlockProperty(PropertyBlock propertyBlock,
        ConverterContext context)
    {
        var writableProperty = propertyBlock.CreateWritableClone();
        RemoveFormsFromXhtmlStringFieldsInBlock(writableProperty.Value as BlockData, context);
        return writableProperty;
    }

    private void RemoveFormsFromXhtmlStringFieldsInBlock(BlockData block, ConverterContext context)
    {
        // Each property's value is replaced with the dispatcher's result, so rich text, a content
        // area or a block nested inside this block is cleaned by recursion.
        foreach (string propertyName in block.Property.Keys)
        {
            var blockProperty = block.Property[propertyName];
            block.Property[propertyName].Value = HandleFormInXhtmlStringIssue(blockProperty, context).Value;
        }
    }

    private PropertyData RemoveFormsFromXhtmlStringProperty(PropertyXhtmlString propertyXhtmlString)
    {
        // The new property keeps only the definition id and the cleaned value from the old one.
        var id = propertyXhtmlString.PropertyDefinitionID;
        var xhtmlString = propertyXhtmlString.XhtmlString;
        xhtmlString = RemoveFormContentsFromXHtmlString(xhtmlString);

        return new PropertyXhtmlString() { Value = xhtmlString, PropertyDefinitionID = id };
    }

    private PropertyData RemoveFormsFromXhtmlStringListProperty(
        PropertyCollection<XhtmlString> xhtmlstringListProperty)
    {
        // A null list is returned as is instead of building an empty collection.
        if (xhtmlstringListProperty.Value == null)
        {
            return xhtmlstringListProperty;
        }
        
        var id = xhtmlstringListProperty.PropertyDefinitionID;
        var xhtmlStrings = (xhtmlstringListProperty.Value as IEnumerable<XhtmlString>)?.Select(RemoveFormContentsFromXHtmlString)
            .ToList();

        // The rebuilt collection uses LongString as its data type and keeps the original
        // definition id.
        return new PropertyCollection<XhtmlString>(PropertyDataType.LongString, xhtmlStrings) { PropertyDefinitionID = id };
    }

    private PropertyContentArea RemoveFormsFromXhtmlStringFieldsInInlineBlocksInContentArea(
        PropertyContentArea propContentArea, ConverterContext context)
    {
        if (propContentArea.Value is not ContentArea contentArea)
        {
            return propContentArea;
        }

        // Select is lazy; the items are cleaned while the loop below copies them into a fresh
        // ContentArea, leaving the original area's item list unchanged.
        var updatedItems = contentArea.Items.Select(item =>
            RemoveFormsFromXhtmlStringFieldsInInlineBlockInContentAreaItem(item,
                context));

        var newCa = new ContentArea();

        foreach (var updatedItem in updatedItems)
        {
            newCa.Items.Add(updatedItem);
        }

        // Only the name and the new area carry over to the returned property.
        return new PropertyContentArea() { Name = propContentArea.Name, Value = newCa };
    }

    private PropertyContentAreaItem RemoveFormsFromXhtmlStringFieldsInInlineBlockInContentAreaItem(
        PropertyContentAreaItem propContentAreaItem, ConverterContext context)
    {
        var contentAreaItem = propContentAreaItem.Value as ContentAreaItem;

        return new PropertyContentAreaItem()
        {
            Name = propContentAreaItem.Name,
            Value = RemoveFormsFromXhtmlStringFieldsInInlineBlockInContentAreaItem(contentAreaItem, context)
        };
    }

    private ContentAreaItem RemoveFormsFromXhtmlStringFieldsInInlineBlockInContentAreaItem(
        ContentAreaItem item, ConverterContext context)
    {
        // Null items and items without an inline block are returned as they are; only inline
        // blocks are cleaned.
        if (item == null || item.InlineBlock == null)
        {
            return item;
        }

        // Cleaning happens on the writable clone, which is what gets returned.
        var writableItem = item.CreateWritableClone();

        RemoveFormsFromXhtmlStringFieldsInBlock(writableItem.InlineBlock, context);

        return writableItem;
    }

    private XhtmlString RemoveFormContentsFromXHtmlString(XhtmlString xhtmlString)
    {
        if (xhtmlString == null)
        {
            return null;
        }

        // No fragments means nothing can be a form, so the same instance is returned without
        // cloning.
        if (xhtmlString.Fragments == null || xhtmlString.Fragments.Count == 0)
        {
            return xhtmlString;
        }

        xhtmlString = xhtmlString.CreateWritableClone();

        // ToList takes a snapshot of the form fragments first, because removing items from
        // Fragments while the Where query is still reading it would change the collection during
        // enumeration.
        foreach (ContentFragment formContentFragment in xhtmlString.Fragments.Where(fragment =>
                     fragment is ContentFragment e && IsFormContentFragment(e)).ToList())
        {
            xhtmlString.Fragments.Remove(formContentFragment);
        }

        return xhtmlString;
    }

    private bool IsFormContentFragment(ContentFragment fragment)
    {
        var contentLink = fragment.ContentLink;
        
        // Fragments whose content cannot be loaded are kept.
        if (!_contentRepo.TryGet(contentLink, out IContent content))
        {
            return false;
        }

        return IsFormContent(content);
    }

    private bool IsFormContent(IContent content)
    {
        // Matching on the interface's full name means this check needs no compile-time reference
        // to the forms library.
        var formContainerTypeFixedQualifiedName = "EPiServer.Forms.Core.IFormContainerBlock";

        return content.GetType().GetInterfaces().Select(x => x.FullName)
            .Contains(formContainerTypeFixedQualifiedName);
    }
}
