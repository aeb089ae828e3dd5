/*
 * Extends the site definition model with the fields the graph index expects, and defaults it to a
 * published item of type SiteDefinition that Everyone can read. Create converts a base model by a
 * JSON round trip using the content serializer's settings, then points ContentLink at the site's
 * id.
 */
using EPiServer.ContentApi.Core.Serialization.Models;
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Core;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Models
{
    public class ContentGraphSiteDefinitionModel : SiteDefinitionModel
    {
        public ContentGraphSiteDefinitionModel()
        {
            ContentType = new List<string> { "SiteDefinition" };
            RolesWithReadAccess = new List<string> { "Everyone" };
            Status = "Published";
            ContentLink = new ContentModelReference();
        }
        public ContentModelReference ContentLink { get; set; }
        public List<string> ContentType { get; set; }
        public List<string> RolesWithReadAccess { get; set; }
        public string Status { get; set; }

        public static ContentGraphSiteDefinitionModel Create(SiteDefinitionModel siteDefinitionModel, IContentSerializer contentSerializer)
        {
            var json = JsonConvert.SerializeObject(siteDefinitionModel, contentSerializer.SerializerSettings);
            var result = JsonConvert.DeserializeObject<ContentGraphSiteDefinitionModel>(json);
            // Copies the site's Id into ContentLink.GuidValue so the site can be referenced the
            // same way as other content.
            result.ContentLink.GuidValue = result.Id;
            return result;
        }
    }
}
