/*
 * Carries what a transformation needs to know about one property at one place in the content tree.
 * It is built from the parent context, so settings flow from outer properties to nested ones. The
 * constructor reads attributes and flags through IPropertyUtil. When the parent property is a CMS
 * content type, it re-reads them against that type. It also builds a dotted property path and
 * inherits the indexing mode, where OutputOnly cannot be overridden further down.
 */
using EPiServer.DataAbstraction;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Interfaces;
using ServiceLocator = EPiServer.ServiceLocation.ServiceLocator;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

public class PropertyTransformerContext
{
    public PropertyTransformerContext(PropertyTransformerContext parentContext,
        PropertyContainerType containerType,
        ContentType contentType,
        PropertyType propertyType,
        string propertyKey,
        IPropertyUtil propertyUtil)
    {
        // Looked up from the global service locator on each construction rather than passed in.
        var customPropertyTypeResolver = ServiceLocator.Current.GetRequiredService<ICustomPropertyTypeResolver>();

        ContainerType = containerType;

        ContentType = contentType;
        PropertyKey = propertyKey;
        PropertyType = propertyType;
        ThisPropertyIndexingMode = propertyUtil.GetGraphPropertyAttributeAction(contentType, propertyKey);
        if (parentContext != null)
        {
            CurrentIndexingMode = parentContext.CurrentIndexingMode;
            CMSSearchable = parentContext.CMSSearchable;
            // Inside a CMS content type, the key belongs to that type. So searchability, XHTML
            // status, the property type and the attribute action are all re-read against it,
            // replacing the values passed in.
            if (parentContext.PropertyType != null && parentContext.PropertyType.IsCMSContentType)
            {
                ContentType = parentContext.PropertyType.CMSType;
                IsXhtmlStringField = propertyUtil.IsXhtmlStringField(ContentType, propertyKey);
                CMSSearchable = propertyUtil.IsCMSSearchableSet(ContentType, propertyKey);
                PropertyType = customPropertyTypeResolver.ResolveCustomPropertyType(ContentType, propertyKey);
                ThisPropertyIndexingMode =
                    propertyUtil.GetGraphPropertyAttributeAction(ContentType, propertyKey);
            }

            // True only for a key exactly equal to Structure whose parent context is an XHTML
            // string field.
            IsXhtmlStructField = parentContext.IsXhtmlStringField && propertyKey == "Structure";
        }
        else
        {
            CMSSearchable = propertyUtil.IsCMSSearchableSet(contentType, propertyKey);
        }

        IsXhtmlStringField = ContentType != null && propertyUtil.IsXhtmlStringField(ContentType, propertyKey);
        // Example: parent path Teaser and key Heading give Teaser.Heading. A root context or an
        // empty parent path gives just the key.
        PropertyPath = string.IsNullOrEmpty(parentContext?.PropertyPath)
            ? propertyKey
            : parentContext.PropertyPath + "." + propertyKey;

        // An inherited OutputOnly is never replaced, so it covers every descendant. Otherwise this
        // property's own mode, when set, takes over.
        if (ThisPropertyIndexingMode.HasValue)
        {
            if (CurrentIndexingMode != PropertyIndexingMode.OutputOnly)
            {
                CurrentIndexingMode = ThisPropertyIndexingMode;
            }
        }
    }

    public PropertyIndexingMode? CurrentIndexingMode { get; }
    public PropertyIndexingMode? ThisPropertyIndexingMode { get; }
    public ContentType ContentType { get; }

    public string PropertyKey { get; }

    public PropertyType PropertyType { get; }

    public bool CMSSearchable { get; }

    public string PropertyPath { get; }

    public PropertyContainerType ContainerType { get; }

    public bool IsXhtmlStructField { get; set; }

    public bool IsXhtmlStringField { get; private set; }
}
