/*
 * Carries the Content Delivery converter settings plus what nested expansion needs: the root
 * content item, the current and allowed expansion depth, the version sync mode and, for child
 * contexts, the property model that produced them. Whether content or a content type is being
 * handled is read from the FlattenPropertyModel option.
 */
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.Core;
using EPiServer.Web;
using Dalnonix.ContentGraph.Cms.Configuration;
using System.Globalization;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    public class ContentGraphConverterContext : ConverterContext
    {
        public ContentGraphConverterContext(
            ContentReference rootContentReference
            , ContentReference contentReference
            , ContentApiOptions contentApiOptions
            , string select
            , string expand
            , bool excludePersonalizedContent
            , CultureInfo language
            , ContextMode contextMode
            , bool isContentManagementRequest
            , int currentDeepLevels
            , int allowedDeepLevels
            , ContentVersionSyncMode syncContentVersionMode
            )
            : base(contentReference, language, contentApiOptions, contextMode, select, expand, excludePersonalizedContent)

        {
            RootContentReference = rootContentReference;
            CurrentDeepLevels = currentDeepLevels;
            AllowedDeepLevels = allowedDeepLevels;
            SyncContentVersionMode = syncContentVersionMode;

            // Set after the base call because the base constructor, as called here, takes no such
            // argument.
            this.IsContentManagementRequest = isContentManagementRequest;
        }

        public ContentReference RootContentReference { get; }
        public int CurrentDeepLevels { get; set; }
        public int AllowedDeepLevels { get; set; }
        public ContentVersionSyncMode SyncContentVersionMode { get; private set; }

        /// <summary>
        /// MemberwiseClone is shallow: the copy shares Options, the content references and
        /// PropertyModel with the original, so a change inside a shared object shows in both, while
        /// the depth setters act on each copy separately.
        /// </summary>
        public ContentGraphConverterContext Clone()
        {
            return (ContentGraphConverterContext)MemberwiseClone();
        }

        internal IPropertyModel PropertyModel { get; set; }

        internal bool IsHandlingContent => Options.FlattenPropertyModel;

        internal bool IsHandlingContentType => !IsHandlingContent;
    }
}
