/*
 * Holds the per-kind values that the page, block and media search providers return from their
 * overrides, plus the GraphQL hit limit. Area strings name the shell search area. Category and
 * tooltip strings are localization resource paths, and the base class joins the type key onto the
 * tooltip base as base/key. The fields are static and writable, so a change made at run time
 * reaches every provider on its next read.
 */
namespace Dalnonix.ContentGraph.Cms.SearchProviders
{
    public class ContentSearchProviderConstants
    {
        /// <summary>
        /// Sent as $limit, so one search gets at most 20 hits before per-kind filtering and
        /// deduplication.
        /// </summary>
        public static int GraphQlLimit = 20;
        
        public static string PageArea = "CMS/pages";
        
        public static string PageCategory = "/shell/cms/search/pages/category";
        
        public static string PageContentType = "Page";
        
        public static string PageToolTipResourceKeyBase = "/shell/cms/search/pages/tooltip";
        
        public static string PageToolTipContentTypeNameResourceKey = "pagetype";
        
        public static string PageIconCssClass = "epi-resourceIcon epi-resourceIcon-page";
        
        public static string BlockArea = "CMS/blocks";
        
        public static string BlockCategory = "/shell/cms/search/blocks/category";
        
        public static string BlockContentType = "Block";
        
        public static string BlockToolTipResourceKeyBase = "/shell/cms/search/blocks/tooltip";
        
        public static string BlockToolTipContentTypeNameResourceKey = "blocktype";
        
        public static string BlockIconCssClass = "epi-resourceIcon epi-resourceIcon-block";

        public static string MediaArea = "CMS/files";
        
        public static string MediaCategory = "/shell/cms/search/files/category";
        
        public static string MediaContentType = "Media";
        
        /// <summary>
        /// Both media tooltip keys are empty, which makes CreateToolTip skip media tooltips
        /// entirely.
        /// </summary>
        public static string MediaToolTipResourceKeyBase = "";
        
        public static string MediaToolTipContentTypeNameResourceKey = "";
        
        public static string MediaIconCssClass = "epi-resourceIcon epi-resourceIcon-";
    }
}
