/*
 * Extends the site definition model with the fields the index expects: content link, content type
 * list, read roles and status. These default to "SiteDefinition", readable by "Everyone", with
 * status "Published". Create copies a base model by serializing it with the shared content
 * serializer settings and deserializing the result into this type.
 */
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    public class ContentGraphSiteDefinitionModel : SiteDefinitionModel
    {
        public ContentGraphSiteDefinitionModel()
        {
            ContentType = new List<string>() { "SiteDefinition" };
            RolesWithReadAccess = new List<string>(){ "Everyone" };
            Status = "Published";
            ContentLink = new ContentModelReference();
        }

        public ContentModelReference ContentLink { get; set; }

        public List<string> ContentType { get; set; }

        public List<string> RolesWithReadAccess { get; set; }

        public string Status { get; set; }

        public static ContentGraphSiteDefinitionModel Create(SiteDefinitionModel siteDefinitionModel)
        {
            // The copy keeps only values that appear in the serialized base model; members missing
            // from that JSON keep the constructor defaults.
            var contentGraphSiteDefinitionModel = JsonConvert.DeserializeObject<ContentGraphSiteDefinitionModel>(JsonConvert.SerializeObject(siteDefinitionModel, ContentSerializer.SerializerSettings));

            // This relies on the ContentLink created in the constructor; the site's Id becomes the
            // link's GUID value.
            contentGraphSiteDefinitionModel.ContentLink.GuidValue = contentGraphSiteDefinitionModel.Id;

            return contentGraphSiteDefinitionModel;
        }
    }
}
