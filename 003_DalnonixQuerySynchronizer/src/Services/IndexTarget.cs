/*
 * Names a set of content links to index, the cultures to index them in, and the site they belong
 * to.
 */
using System.Collections.Generic;
using System.Globalization;
using EPiServer.Web;

namespace Dalnonix.Query.Synchronizer.Services
{
    public class IndexTarget
    {
        public IEnumerable<EPiServer.Core.ContentReference> ContentLinks { get; set; }

        public IEnumerable<CultureInfo> Languages { get; set; }

        public SiteDefinition SiteDefinition { get; set; }
    }
}
