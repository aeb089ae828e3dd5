/*
 * Builds ContentGraphConverterContext instances of three kinds. A root context for a content item
 * starts at depth 0. Child contexts for expanded fields inherit options, language, mode and
 * personalization settings from their parent. Root expandable contexts get a depth counted back
 * from MaxDeepLevels.
 */
using EPiServer.Cms.Shell;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.Core;
using EPiServer.Web;
using Dalnonix.ContentGraph.Cms.Core;
using System.Globalization;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    /// <summary>
    /// This convert context factory is used to create a customized converter context that can be used to
    /// pass information into the converters and services during conversion from Episerver content to
    /// the Content API output model.
    /// Avoid serializing sub items when expanding items as it will break the DeepLevel logic
    /// </summary>
    public class ContentGraphConverterContextFactory : IContentGraphConverterContextFactory
    {
        /// <summary>
        /// Language comes from the content's language branch, or is null when that branch is empty.
        /// Select is null, expand is "*", personalized content is excluded, and the request is not
        /// marked as content management.
        /// </summary>
        public ContentGraphConverterContext CreateConverterContext(ContentApiOptions contentApiOptions, IContent content, bool allowSyncDraftContent, bool isFlatten = true)
        {
            var languageBranch = content.LanguageBranch();
            return new ContentGraphConverterContext(content?.ContentLink, CreateContentApiOptions(contentApiOptions, isFlatten), null, "*", true, !string.IsNullOrEmpty(languageBranch) ? new CultureInfo(languageBranch) : null, ContextMode.Default, false, 0, allowSyncDraftContent);
        }

        /// <summary>
        /// Applies the flatten and include-master-language settings to the passed options and
        /// returns that same instance, not a copy.
        /// </summary>
        private static ContentApiOptions CreateContentApiOptions(ContentApiOptions contentApiOptions, bool isFlatten = true, bool includeMasterLanguage = true)
        {
            contentApiOptions.SetFlattenPropertyModel(isFlatten);
            contentApiOptions.SetIncludeMasterLanguage(includeMasterLanguage);
            return contentApiOptions;
        }

        public ContentGraphConverterContext CreateExpandableFieldConverterContext(
            ContentGraphConverterContext parentContext, ContentReference contentLink, string fieldsToSelect,
            string fieldsToExpand, bool allowSyncDraftContents)
        {
            // The child's depth is the parent's plus one; for example, parent depth 1 gives 2.
            return CreateExpandableFieldConverterContext(parentContext, contentLink, fieldsToSelect, fieldsToExpand, parentContext.DeepLevels + 1, allowSyncDraftContents);
        }

        /// <summary>
        /// Only the link, select, expand, depth and draft flag come from the arguments; everything
        /// else is taken from the parent context.
        /// </summary>
        public ContentGraphConverterContext CreateExpandableFieldConverterContext(ContentGraphConverterContext parentContext, ContentReference contentLink, string fieldsToSelect, string fieldsToExpand, int expansionLevel, bool allowSyncDraftContents)
        {
            return new ContentGraphConverterContext(contentLink,
                parentContext.Options,
                fieldsToSelect,
                fieldsToExpand,
                parentContext.ExcludePersonalizedContent,
                parentContext.Language,
                parentContext.ContextMode,
                parentContext.IsContentManagementRequest,
                expansionLevel,
                allowSyncDraftContents);
        }

        /// <summary>
        /// Depth is MaxDeepLevels minus levelsToExpand: 1 gives 2, 2 gives 1 and 3 gives 0. The
        /// parent may be a plain ConverterContext.
        /// </summary>
        public ContentGraphConverterContext CreateRootExpandableFieldConverterContext(ConverterContext parentContext, ContentReference contentLink, string fieldsToSelect, string fieldsToExpand, int levelsToExpand, bool allowSyncDraftContent)
        {
            return new ContentGraphConverterContext(
                contentLink,
                parentContext.Options,
                fieldsToSelect,
                fieldsToExpand,
                parentContext.ExcludePersonalizedContent,
                parentContext.Language,
                parentContext.ContextMode,
                parentContext.IsContentManagementRequest,
                ContentGraphConverterContext.MaxDeepLevels - levelsToExpand,
                allowSyncDraftContent);
        }
    }
}
