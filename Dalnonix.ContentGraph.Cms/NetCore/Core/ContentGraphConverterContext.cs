/*
 * Extends the Content API converter context with an expansion depth and a draft-sync flag, both
 * fixed at construction. The factory and the reference property model read these values to decide
 * how deep expansion goes.
 */
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.Core;
using EPiServer.Web;
using System.Globalization;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    public class ContentGraphConverterContext : ConverterContext
    {
        //The maximum expected deep level will be 4 (remember that the last expand level + 1)
        public const int MaxDeepLevels = 3;

        /// <summary>
        /// Passes the arguments to the base constructor in its own order and also sets the base's
        /// content management request flag.
        /// </summary>
        public ContentGraphConverterContext(ContentReference contentReference, ContentApiOptions contentApiOptions, string select, string expand, bool excludePersonalizedContent, CultureInfo language, ContextMode contextMode, bool isContentManagementRequest, int deepLevel, bool allowSyncDraftContent)
            : base(contentReference, language, contentApiOptions, contextMode, select, expand, excludePersonalizedContent)
        {
            DeepLevels = deepLevel;
            AllowSyncDraftContent = allowSyncDraftContent;
            IsContentManagementRequest = isContentManagementRequest;
        }

        public int DeepLevels { get; private set; }
        public bool AllowSyncDraftContent { get; private set; }
    }
}
