/*
 * Holds string constants: suffixes for search model and searchable names, keys for extracted
 * content and detected language, and two content type names.
 */
namespace Dalnonix.ContentGraph.Cms.Configuration
{
    internal static class Constants
    {
        public const string SearchModelSuffix = "Search";
        public const string SearchableSuffix = "___searchable";
        public const string ExtractedDataKey = "Content";
        public const string DetectedLanguageKey = "DetectedLanguage";

        public static class ContentType
        {
            public const string Content = "Content";
            public const string IContent = "IContent";
        }
    }
}
