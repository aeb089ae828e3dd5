/*
 * Extends property metadata with help text and with a constructor that fills the flags from a
 * content type through the property utility.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using EPiServer.DataAbstraction;
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    [DebuggerDisplay("{Name}_{Type}")]
    public class ContentTypePropertyMetadata : PropertyMetadata
    {
        public ContentTypePropertyMetadata(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Index, Searchable and Required come from the property utility for this content type and
        /// property name; Type is not set here and stays null.
        /// </summary>
        public ContentTypePropertyMetadata(
            string propertyName,
            object icontentPropertyValue,
            PropertyDefinition? propDef,
            EPiServer.DataAbstraction.ContentType contentType,
            IPropertyUtil propertyUtil
        ) : this(propertyName)
        {
            Name = propertyName;
            // A missing property definition yields empty help text rather than null.
            HelpText = propDef?.HelpText ?? string.Empty;
            Index = propertyUtil.IsIndexed(contentType, propertyName);
            Searchable = propertyUtil.IsSearchable(contentType, propertyName, null, icontentPropertyValue);
            Required = propertyUtil.IsRequired(contentType, propertyName);
        }

        [JsonProperty("helpText"), JsonPropertyName("helpText")]
        public string HelpText { get; set; }
    }
}
