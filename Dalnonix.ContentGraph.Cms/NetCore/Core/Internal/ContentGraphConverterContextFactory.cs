/*
 * Builds converter contexts for indexing: one top-level context per content item, and child
 * contexts for expandable fields that inherit their parent's root, options, language,
 * personalization and mode settings. Only the top-level path copies ContentApiOptions and sets its
 * flatten and master-language flags; child contexts reuse the parent's Options object as it is.
 * Expansion depth starts at zero, and the limit comes from the configured default expand level.
 */
using EPiServer.Cms.Shell;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using System.Globalization;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    public class ContentGraphConverterContextFactory : IContentGraphConverterContextFactory
    {
        private readonly IOptions<QueryOptions> _queryOptions;
        /// <summary>
        /// Resolves the query options through the service locator instead of taking them as an
        /// argument.
        /// </summary>
        public ContentGraphConverterContextFactory() : this(ServiceLocator.Current.GetInstance<IOptions<QueryOptions>>())
        {
        }
        public ContentGraphConverterContextFactory(IOptions<QueryOptions> queryOptions)
        {
            _queryOptions = queryOptions;
        }

        public ContentGraphConverterContext CreateConverterContext(ContentApiOptions contentApiOptions, IContent rootContent, IContent content, ContentVersionSyncMode contentVersionSyncMode, bool isFlatten = true)
        {
            var language = content.LanguageBranch();
            var options = CreateContentApiOptions(contentApiOptions, isFlatten);

            // Expand "*" asks for every property, personalized content is always excluded, and a
            // null or empty language branch yields a null culture.
            return new ContentGraphConverterContext(
                rootContent?.ContentLink,
                content?.ContentLink,
                options,
                select: null,
                expand: "*",
                excludePersonalizedContent: true,
                language: !string.IsNullOrEmpty(language) ? new CultureInfo(language) : null,
                contextMode: ContextMode.Default,
                isContentManagementRequest: false,
                currentDeepLevels: 0,
                allowedDeepLevels: _queryOptions.Value.ExpandLevel.Default,
                syncContentVersionMode: contentVersionSyncMode
                );
        }

        /// <summary>
        /// The caller supplies the depth counters and sync mode. PropertyModel is set through the
        /// initializer because the context constructor has no parameter for it.
        /// </summary>
        public ContentGraphConverterContext CreateExpandableFieldConverterContext(
            IPropertyModel propertyModel
            , ContentGraphConverterContext parentContext
            , ContentReference contentLink
            , string fieldsToSelect
            , string fieldsToExpand
            , int currentDeepLevels
            , int allowedDeepLevels
            , ContentVersionSyncMode contentVersionSyncMode)
        {
            return new ContentGraphConverterContext(
                parentContext.RootContentReference,
                contentLink,
                parentContext.Options,
                select: fieldsToSelect,
                expand: fieldsToExpand,
                excludePersonalizedContent: parentContext.ExcludePersonalizedContent,
                language: parentContext.Language,
                contextMode: parentContext.ContextMode,
                isContentManagementRequest: parentContext.IsContentManagementRequest,
                currentDeepLevels: currentDeepLevels,
                allowedDeepLevels: allowedDeepLevels,
                syncContentVersionMode: contentVersionSyncMode
            )
            {
                PropertyModel = propertyModel
            };
        }

        /// <summary>
        /// Serializing and deserializing with Json.NET produces a separate ContentApiOptions
        /// instance, so the flag setters below leave the passed-in instance unchanged. The copy
        /// holds only what Json.NET serializes.
        /// </summary>
        private static ContentApiOptions CreateContentApiOptions(ContentApiOptions contentApiOptions, bool isFlatten = true, bool includeMasterLanguage = true)
        {
            var options = JsonConvert.DeserializeObject<ContentApiOptions>(JsonConvert.SerializeObject(contentApiOptions));
            options.SetFlattenPropertyModel(isFlatten);
            options.SetIncludeMasterLanguage(includeMasterLanguage);

            return options;
        }
    }
}
