/*
 * Wraps one property of an IContent that comes either from a CLR property (PropInfo) or from a
 * PropertyData entry, and exposes a common Name and PropertyType plus a write-only Value. Setting
 * Value first looks for a public, settable CLR property with the same name on the content's
 * runtime type. It falls back to the PropertyData only when there is no such property, and wraps
 * any failure in PropertySettingFailureException naming the property.
 */
using System;
using System.Linq;
using System.Reflection;
using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Exceptions;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    public class ContentPropertyWrapper
    {
        public ContentPropertyWrapper(IContent content, PropertyInfo propInfo, PropertyData propData)
        {
            _content = content;
            PropInfo = propInfo;
            PropertyData = propData;
        }

        private IContent _content { get; }
        public PropertyInfo PropInfo { get; }
        public PropertyData PropertyData { get; }

        public string Name
        {
            // PropInfo takes precedence over PropertyData; when both are null, Name is null.
            get { return PropInfo != null ? PropInfo.Name : PropertyData?.Name; }
        }

        public Type PropertyType
        {
            // Same precedence as Name: CLR property type first, otherwise the PropertyData value
            // type, otherwise null.
            get { return PropInfo != null ? PropInfo.PropertyType : PropertyData?.PropertyValueType; }
        }

        /// <summary>
        /// Value has no getter, so readers must go through PropInfo or PropertyData directly.
        /// </summary>
        public object Value
        {
            set
            { 
                //If new setting is PropertyData and it is null, just stop
                if ( value is PropertyData && ((PropertyData) value).IsNull )
                {
                    return;
                }
                var contentType = _content.GetType();
                // The lookup is by name on the runtime type of the content, not through PropInfo,
                // and takes the first property with that name.
                var proper = contentType.GetProperties().FirstOrDefault(x => x.Name == Name);
                if (proper != null  && proper.SetMethod != null)
                {
                    try
                    {
                        proper.SetValue(_content, value);
                    }
                    catch (Exception e)
                    {
                        throw new PropertySettingFailureException($"Failed to set value for property {Name} defined in class {contentType.Name}", e);
                    }
                }
                else
                {
                    // When there is no settable CLR property and no PropertyData, the value is
                    // dropped without an error.
                    if (PropertyData != null)
                    {
                        try
                        {
                            SetPropertyDataValue(value);
                        }
                        catch (Exception e)
                        {
                            throw new PropertySettingFailureException($"Failed to set value for property {Name} defined in ContentType with ID = {_content.ContentTypeID}", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When the current value is an enumerable and the new value is a single item, the item is
        /// placed in a new List built from WithoutGeneric of the current value's type. For example,
        /// a current list of three items and one new item results in a one-item list; the earlier
        /// items are not kept.
        /// </summary>
        private void SetPropertyDataValue(object value)
        {
            //if the existing value is IEnumerable and the new value is not IEnumerable, need to pass the new value
            //to a new list
            if (PropertyData.Value?.GetType().IsIEnumerable() == true
                && value != null && !(value.GetType().IsIEnumerable()))
            {
                var propertyType = PropertyData.Value?.GetType().WithoutGeneric();
                var listInstance =
                    typeof(System.Collections.Generic.List<>).MakeGenericType(new[] {propertyType});
                var modObject = Activator.CreateInstance(listInstance) as System.Collections.IList;
                modObject?.Add(value);
                PropertyData.Value = modObject;
            }
            else
            {
                PropertyData.Value = value;
            }
        }
    }
}
