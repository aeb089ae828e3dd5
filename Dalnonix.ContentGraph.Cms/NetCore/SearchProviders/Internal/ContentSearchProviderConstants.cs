/*
 * Shared constants for the graph-backed search providers. They cover the parameter key that turns
 * off recycle-bin detection, plus per-kind area names, category and tooltip resource keys, content
 * type filter values and icon classes.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.SearchProviders.Internal
{
    public class ContentSearchProviderConstants
    {
        public const int MaxGraphResults = 100;
        /// <summary>
        /// Only the key's presence is checked, so any value, even an empty one, switches
        /// recycle-bin detection off.
        /// </summary>
        public const string FilterOnDeletedParameter = "filterOnDeleted";

        #region Page specific

        public const string PageArea = "CMS/pages-graph";
        public const string PageCategory = "/dalnonix/contentgraph/search/pages/category";
        public const string PageContentType = "Page";
        /// <summary>
        /// Base for tooltip label keys; for pages, the type label key becomes this base plus
        /// /pagetype.
        /// </summary>
        public const string PageToolTipResourceKeyBase = "/shell/cms/search/pages/tooltip";
        public const string PageToolTipContentTypeNameResourceKey = "pagetype";
        public const string PageIconCssClass = "epi-resourceIcon epi-resourceIcon-page";
        #endregion

        #region Block specific

        public const string BlockArea = "CMS/blocks-graph";
        public const string BlockCategory = "/dalnonix/contentgraph/search/blocks/category";
        public const string BlockContentType = "Block";
        public const string BlockToolTipResourceKeyBase = "/shell/cms/search/blocks/tooltip";
        public const string BlockToolTipContentTypeNameResourceKey = "blocktype";
        public const string BlockIconCssClass = "epi-resourceIcon epi-resourceIcon-block";
        #endregion

        #region Media specific

        public const string MediaArea = "CMS/files-graph";
        public const string MediaCategory = "/dalnonix/contentgraph/search/files/category";
        /// <summary>
        /// Used by MediaSearchProvider as its type filter, so only hits whose ContentType equals
        /// this value are kept.
        /// </summary>
        public const string MediaContentType = "Media";
        public const string MediaToolTipResourceKeyBase = "";
        public const string MediaToolTipContentTypeNameResourceKey = "";
        public const string MediaIconCssClass = "epi-resourceIcon epi-resourceIcon-";
        #endregion
    }
}
