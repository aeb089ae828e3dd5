/*
 * Holds the per-property state of a nested property walk. Each context is built from its parent,
 * inherits the parent's indexing mode and CMSSearchable flag, and extends a dotted PropertyPath.
 * It also carries XHTML-string markers so that a "Structure" child of an XHTML string field can be
 * recognised.
 */
using System;
using EPiServer.DataAbstraction;
using Dalnonix.ContentGraph.Cms.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    public class PropertyTransformerContext 
    {
        public PropertyTransformerContext(PropertyTransformerContext parentContext, PropertyContainerType containerType, ContentType contentType, Type propertyType, string propertyKey, IPropertyUtil propertyUtil)
        {
            ContainerType = containerType;
            ContentType = contentType;
            PropertyKey = propertyKey;
            PropertyType = propertyType;

            // Reads the property's own attribute action for this content type and key, which may
            // be null.
            ThisPropertyIndexingMode = propertyUtil.GetGraphPropertyAttributeAction(contentType, propertyKey);

            if (containerType == PropertyContainerType.ContentApiModel)
            {
                // Checked only in ContentApiModel containers; elsewhere the field stays false.
                IsXhtmlStringField = contentType != null && propertyUtil.IsXhtmlStringField(contentType, propertyKey);
            }

            if ( parentContext != null)
            {
                CurrentIndexingMode = parentContext.CurrentIndexingMode;
                CMSSearchable = parentContext.CMSSearchable;
                // Marks a "Structure" property whose parent is an XHTML string field.
                IsXhtmlStructField = parentContext.IsXhtmlStringField && propertyKey == "Structure";
            }
            else
            {
                // Only a root context reads CMSSearchable from its own property; children always
                // take the parent's value.
                CMSSearchable = propertyUtil.IsCMSSearchableSet(contentType, propertyKey);
            }

            // Example: parent path "MainBody" with key "Structure" gives "MainBody.Structure"; a
            // root, or a parent with an empty path, gives the key alone.
            PropertyPath = string.IsNullOrEmpty(parentContext?.PropertyPath) ? propertyKey : parentContext.PropertyPath + "." + propertyKey;

            if (ThisPropertyIndexingMode.HasValue)
            {
                // An inherited OutputOnly mode is kept even when this property declares its own
                // mode; any other inherited mode is replaced by ThisPropertyIndexingMode.
                if ( CurrentIndexingMode.GetValueOrDefault() != PropertyIndexingMode.OutputOnly )
                {
                    CurrentIndexingMode = ThisPropertyIndexingMode;
                }
            }
        }

        public PropertyIndexingMode? CurrentIndexingMode { get; }
        public PropertyIndexingMode? ThisPropertyIndexingMode { get; }
        public ContentType ContentType { get; }
        public string  PropertyKey { get; }
        public Type PropertyType { get; }
        public bool CMSSearchable { get; }
        public string PropertyPath { get; }
        public PropertyContainerType ContainerType { get; }
        public bool IsXhtmlStructField { get; set; }  // Struct property of XHTMLString
        /// <summary>
        /// Private and read only by child constructors through parentContext, to set
        /// IsXhtmlStructField.
        /// </summary>
        private bool IsXhtmlStringField { get; set; } // XHTMLStrinsg property which has structural metadata
    }
}
