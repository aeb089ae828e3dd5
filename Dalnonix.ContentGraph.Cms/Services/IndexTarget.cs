/*
 * A plain data holder pairing content references and cultures with one site definition; its
 * properties are settable and unchecked.
 */
using EPiServer.Core;
using EPiServer.Web;
using System.Collections.Generic;
using System.Globalization;

namespace Dalnonix.ContentGraph.Cms.Services
{
    public class IndexTarget
    {
        public IEnumerable<ContentReference> ContentLinks { get; set; }

        public IEnumerable<CultureInfo> Languages { get; set; }

        public SiteDefinition SiteDefinition { get; set; }

    }
}
