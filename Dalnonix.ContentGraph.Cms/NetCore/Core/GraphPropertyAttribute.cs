/*
 * Marks a property with the indexing mode the content graph should use for it, fixed when the
 * attribute is constructed.
 */
using System;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core;
/// <summary>
/// Defines property type for content graph indexing
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class GraphPropertyAttribute : Attribute
{
    public PropertyIndexingMode Mode { get; private set; }
    public GraphPropertyAttribute(PropertyIndexingMode mode)
    {
        Mode = mode;
    }
}
