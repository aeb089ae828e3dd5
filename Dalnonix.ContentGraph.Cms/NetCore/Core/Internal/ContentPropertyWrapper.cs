/*
 * Wraps a content item together with one of its properties, described by a reflection
 * PropertyInfo, by CMS PropertyData, or both, and lets callers assign a value through the
 * write-only Value. Assignment first looks for a public settable property with the same name on
 * the content's runtime type. If there is none, it writes into the PropertyData, turning a single
 * value into a collection when the existing value is one. Failures in either path are rethrown as
 * PropertySettingFailureException naming the property.
 */
using System.Reflection;
using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Exceptions;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

public class ContentPropertyWrapper
{
    private readonly IContent _content;

    /// <summary>
    /// A wrapper for content and the actual property info or property data
    /// </summary>
    /// <param name="content">The content containing the property</param>
    /// <param name="propInfo">Property info to be wrapped</param>
    /// <param name="propData">Property data to be wrapped</param>
    [Obsolete("Use ContentPropertyWrapper(IContent, PropertyInfo) or ContentPropertyWrapper(IContent, PropertyData) instead.")]
    public ContentPropertyWrapper(IContent content, PropertyInfo propInfo, PropertyData propData)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Either source may be null but not both, because Name and PropertyType fall back from one
        // to the other.
        if (propInfo is null && propData is null)
        {
            throw new ArgumentNullException(nameof(propInfo), $"At least one of {nameof(propInfo)} or {nameof(propData)} must be provided");
        }

        _content = content;
        PropInfo = propInfo;
        PropertyData = propData;
    }

    /// <summary>
    /// A constructor construct a wrapper using property info
    /// </summary>
    /// <param name="content">The content containing the property</param>
    /// <param name="propInfo">Property info to be wrapped</param>
    public ContentPropertyWrapper(IContent content, PropertyInfo propInfo)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(propInfo);
        _content = content;
        PropInfo = propInfo;
    }

    /// <summary>
    /// A constructor construct a wrapper using property data
    /// </summary>
    /// <param name="content">The content containing the property</param>
    /// <param name="propData">Property data to be wrapped</param>
    public ContentPropertyWrapper(IContent content, PropertyData propData)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(propData);
        _content = content;
        PropertyData = propData;
    }

    public PropertyInfo PropInfo { get; }

    public PropertyData PropertyData { get; }

    /// <summary>
    /// PropInfo wins when both are present. With only PropertyData, its name and value type are
    /// used.
    /// </summary>
    public string Name => PropInfo?.Name ?? PropertyData?.Name;

    public Type PropertyType => PropInfo?.PropertyType ?? PropertyData?.PropertyValueType;

    public object Value
    {
        set => SetValue(value);
    }

    private void SetValue(object value)
    {
        if (value is PropertyData pdVal && pdVal.IsNull)
        {
            // Only set value if both `Required` and `DefaultValueType` are not set to prevent
            // `EPiServerException : DefaultValueType is EmptyString but Required is false. Optional properties cannot have """ as default value.` exception
            return;
        }

        var contentType = _content.GetType();
        // The lookup matches by name among the public properties of the runtime type, and the
        // first match wins. A read-only or missing property falls through to the PropertyData
        // path. If PropertyData is also null, the value is silently dropped.
        var prop = contentType.GetProperties().FirstOrDefault(x => x.Name == Name);
        if (prop != null && prop.SetMethod != null)
        {
            try
            {
                prop.SetValue(_content, value);
            }
            catch (Exception ex)
            {
                throw new PropertySettingFailureException($"Failed to set value for property {Name} defined in class {contentType.Name}", ex);
            }
        }
        else if (PropertyData != null)
        {
            try
            {
                SetPropertyDataValue(value);
            }
            catch (Exception ex)
            {
                throw new PropertySettingFailureException(
                    $"Failed to set value for property {Name} defined in ContentType with ID = {_content.ContentTypeID}",
                    ex);
            }
        }
    }

    private void SetPropertyDataValue(object value)
    {
        // Example: the existing value is a List<int> and the incoming value is 5. The 5 is handed
        // to CreateIList on int, and its result is stored instead of the bare value. Null
        // values, enumerable values, or a null current value are assigned as they are.
        if (PropertyData.Value?.GetType().IsIEnumerable() == true &&
            value != null &&
            !value.GetType().IsIEnumerable())
        {
            var arr = PropertyData.Value?.GetType().WithoutGenericNorArray().CreateIList(value);
            PropertyData.Value = arr;
        }
        else
        {
            PropertyData.Value = value;
        }
    }
}
