/*
 * Builds a content graph site definition from the content API's site definition model by a JSON
 * round trip, then points the content link at the site's ID.
 */
using System.Collections.Generic;
using EPiServer.ContentApi.Core.Serialization.Models;
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    public class ContentGraphSiteDefinitionModel : SiteDefinitionModel
    {
        /// <summary>
        /// The defaults mark the site as published, readable by Everyone and typed SiteDefinition;
        /// Newtonsoft keeps them when the JSON carries no matching property.
        /// </summary>
        public ContentGraphSiteDefinitionModel()
        {
            ContentType = new List<string>(new[] { "SiteDefinition" });
            RolesWithReadAccess = new List<string>(new[] { "Everyone" });
            Status = "Published";
            ContentLink = new ContentModelReference();
        }

        public ContentModelReference ContentLink { get; set; }

        public List<string> ContentType { get; set; }

        public List<string> RolesWithReadAccess { get; set; }
        public string Status { get; set; }
        public static ContentGraphSiteDefinitionModel Create(
            SiteDefinitionModel siteDefinitionModel)
        {
            var contentGraphModel = JsonConvert
                .DeserializeObject<ContentGraphSiteDefinitionModel>(
                    JsonConvert.SerializeObject(siteDefinitionModel, ContentSerializer.SerializerSettings));

            // Copies the site Id into the link's GUID value.
            contentGraphModel.ContentLink.GuidValue = contentGraphModel.Id;
            return contentGraphModel;
        }
    }
}
