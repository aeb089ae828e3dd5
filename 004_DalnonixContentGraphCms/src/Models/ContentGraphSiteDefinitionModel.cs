using EPiServer.ContentApi.Core.Serialization.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Models
{
    /// <summary>
    /// Basically this is the same as a SiteDefinitionModel, but this has the additional 
    /// properties that Dalnonix Graph requires to properly display this item.  This class
    /// (or ones derived from it) can be passed into the Dalnonix Graph ContentHelper.
    /// </summary>
    public class ContentGraphSiteDefinitionModel : SiteDefinitionModel
    {
        public ContentGraphSiteDefinitionModel()
        {
            ContentType = new List<string>() { "SiteDefinition" };
            RolesWithReadAccess = new List<string>() { "Everyone" };
            Status = "Published";
            ContentLink = new ContentModelReference();
        }

        public ContentModelReference ContentLink { get; set; }

        public List<string> ContentType { get; set; }

        public List<string> RolesWithReadAccess { get; set; }

        public string Status { get; set; }

        public static new ContentGraphSiteDefinitionModel Create(SiteDefinitionModel siteDefinitionModel)
        {
            var jsonString = JsonConvert.SerializeObject(siteDefinitionModel);
            var site = JsonConvert.DeserializeObject<ContentGraphSiteDefinitionModel>(jsonString);
            site.ContentLink.GuidValue = site.Id;
            return site;
        }
    }
}
