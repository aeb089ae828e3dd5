/*
 * Turns a link item property into a link node for a content graph export and, when asked, embeds
 * the linked content. The constructor resolves the link once through GetValue. That call maps
 * internal links to content, picks a language and records any language written into the link's own
 * query string. Expand later uses that stored node and language to load the target. It checks the
 * global expand level, depth limits and personalization rules, then builds the embedded model
 * through a child converter context. Flatten attaches the embedded model to the node's content
 * link so both are serialized together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using EPiServer.Web;
using EPiServer.Web.Routing;

using Microsoft.Extensions.Options;

using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.CustomContentPropertyModels.Internal
{
    /// <summary>
    /// A bridge for handling expandable link items in Cms v12.
    /// </summary>
    public class ContentGraphLinkItemPropertyModel : LinkItemPropertyModel, IExcludeFromModelTypeRegistration
    {
        private readonly IContentLoader _contentLoader;
        private readonly IContentVersionRepository _contentVersionRepo;
        private readonly IContentConverterResolver _contentConverterResolver;
        private readonly IEnumerable<IContentApiModelFilter> _contentApiModelFilters;
        private readonly IContentGraphConverterContextFactory _cgConverterContextFactory;
        private readonly IRequestEvaluator _requestEvaluator;
        private readonly ConventionRepository _conventionRepository;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly PersonalizedContentValidator _personalizedContentValidator;
        private readonly IPermanentLinkMapper _permanentLinkMapper;
        private readonly IOptions<QueryOptions> _queryOptions;
        /// <summary>
        /// Set only by GetValue. It is null when the link names no language; when present, it
        /// overrides the language passed to Expand.
        /// </summary>
        private readonly string _languageQueryParameter;

        public ContentGraphLinkItemPropertyModel(PropertyLinkItem propertyLinkItem,
            ConverterContext converterContext,
            IContentLoader contentLoader,
            IContentVersionRepository contentVersionRepository,
            IContentConverterResolver contentConverterResolver,
            IEnumerable<IContentApiModelFilter> contentApiModelFilters,
            IContentGraphConverterContextFactory contentGraphConverterContextFactory,
            IRequestEvaluator requestEvaluator,
            ConventionRepository conventionRepository,
            IContentTypeRepository contentTypeRepository,
            PersonalizedContentValidator personalizedContentValidator,
            IPermanentLinkMapper permanentLinkMapper,
            IOptions<QueryOptions> queryOptions)
            : base(propertyLinkItem, converterContext)
        {
            _contentLoader = contentLoader;
            _contentVersionRepo = contentVersionRepository;
            _contentConverterResolver = contentConverterResolver;
            _contentApiModelFilters = contentApiModelFilters;
            _cgConverterContextFactory = contentGraphConverterContextFactory;
            _requestEvaluator = requestEvaluator;
            _conventionRepository = conventionRepository;
            _contentTypeRepository = contentTypeRepository;
            _personalizedContentValidator = personalizedContentValidator;
            _permanentLinkMapper = permanentLinkMapper;
            _queryOptions = queryOptions;

            // Value is fixed at construction, and Expand and Flatten both read it from here.
            Value = GetValue(propertyLinkItem.Link,
                _permanentLinkMapper,
                _contentLoader,
                converterContext,
                out _languageQueryParameter);
        }

        public void Expand(CultureInfo language)
        {
            // Content management requests and null link items never get embedded content.
            if (Value is null || ConverterContext.IsContentManagementRequest)
            {
                return;
            }
            ExpandedValue = ExtractExpandedValue(language);
        }

        private ContentApiModel ExtractExpandedValue(CultureInfo language)
        {
            if (_requestEvaluator.IsContentDeliveryApiRequest())
            {
                // Content Delivery API requests run the base class expansion first, then continue
                // into the content graph rules below, whose result is what Expand stores.
                base.Expand(language);
            }
            // An expand level of zero in the query options turns embedding off for every link.
            if (_queryOptions.Value.ExpandLevel.Default == 0)
            {
                return null;
            }

            // Links whose node carries no content id have nothing to embed.
            if (Value?.ContentLink?.Id == null)
            {
                return null;
            }

            if (!(ConverterContext is ContentGraphConverterContext cmsConverterContext))
            {
                return null;
            }

            // The comparison is strict: with AllowedDeepLevels 2, level 2 still embeds and only
            // level 3 stops.
            if (cmsConverterContext.CurrentDeepLevels > cmsConverterContext.AllowedDeepLevels)
            {
                return null;
            }

            var contentReference = ContentReferenceUtils.Create(
                    Value.ContentLink.Id.Value,
                    Value.ContentLink.WorkId ?? 0,
                    Value.ContentLink.ProviderName);

            // A language written into the link wins over the requested one. For example, an "en"
            // request for a link carrying "sv" loads the "sv" branch. The comparison ignores case,
            // so "SV" against "sv" keeps the requested culture.
            if (!string.IsNullOrEmpty(_languageQueryParameter) && !language.Name.Equals(_languageQueryParameter, StringComparison.OrdinalIgnoreCase))
            {
                language = CultureInfo.GetCultureInfo(_languageQueryParameter);
            }

            if (!_contentLoader.TryGetContentWithFallback(contentReference, language, out IContent content))
            {
                // The retry without language is skipped when the link names a language, so such a
                // link is never embedded in another language. It is also skipped when the node has
                // no Href.
                if (Value.Href == null || !string.IsNullOrEmpty(_languageQueryParameter))
                {
                    return null;
                }
                if (!_contentLoader.TryGet(contentReference, out content))
                {
                    return null;
                }
            }

            // This check pairs the target's link with the content being converted, so personalized
            // content is not embedded into it.
            if (!_personalizedContentValidator.CanEmbed(content.ContentLink, ConverterContext.ContentReference))
            {
                return null;
            }

            // The child context receives the current and allowed depth, so nested links keep
            // counting toward the same limit.
            var converterContext = _cgConverterContextFactory.CreateExpandableFieldConverterContext(
                this,
                cmsConverterContext,
                content.ContentLink,
                string.Empty,
                "*",
                cmsConverterContext.CurrentDeepLevels,
                cmsConverterContext.AllowedDeepLevels,
                _queryOptions.Value.ContentVersionSyncMode);

            return ExpandedContentPropertyModel.ExpandProperty(_contentLoader,
                _contentVersionRepo,
                content,
                converterContext,
                _contentConverterResolver,
                _contentApiModelFilters,
                _conventionRepository,
                _contentTypeRepository);
        }

        /// <summary>
        /// Resolves the correct language for an inline link.
        /// Uses the target content's own language branch as the primary source,
        /// falling back to the requested language only when the target content is unavailable.
        /// </summary>
        internal static string ResolveContentLanguage(IContent loadedContent, CultureInfo requestedLanguage)
        {
            // A target loaded from its "sv" branch yields "sv" even when "en" was requested. The
            // requested name is used only when no content was loaded.
            return loadedContent?.LanguageBranch() ?? requestedLanguage.Name;
        }

        internal static LinkItemNode GetValue(LinkItem linkItem, IPermanentLinkMapper permanentLinkMapper, IContentLoader contentLoader, ConverterContext converterContext, out string languageQueryParameter)
        {
            languageQueryParameter = null;
            // A null link item yields a null Value, which makes Expand return without doing
            // anything.
            if (linkItem is null)
            {
                return null;
            }
            if (linkItem.Href is null)
            {
                return new LinkItemNode(linkItem.Href, linkItem.Title, linkItem.Target, linkItem.Text);
            }
            var mappedLink = permanentLinkMapper.Find(new UrlBuilder(linkItem.Href));
            // Links that the permanent link mapper cannot map are passed through unchanged, with
            // no language resolved.
            if (mappedLink is null)
            {
                return new LinkItemNode(linkItem.Href, linkItem.Title, linkItem.Target, linkItem.Text);
            }
            var urlBuilder = new UrlBuilder(linkItem.Href);
            languageQueryParameter = urlBuilder.QueryCollection.Get(RoutingConstants.LanguageQueryParameter);
            // An explicit language is kept as written and returned through the out parameter.
            // ExtractExpandedValue then uses it instead of the request language.
            if (!string.IsNullOrEmpty(languageQueryParameter))
            {
                return new LinkItemNode(linkItem.Href, linkItem.Title, linkItem.Target, linkItem.Text);
            }

            // The request language with fallback is tried first, then the plain load, so a target
            // missing in that language can still report its own branch.
            if (!contentLoader.TryGetContentWithFallback(mappedLink.ContentReference, converterContext.Language, out var loadedContent))
            {
                contentLoader.TryGet(mappedLink.ContentReference, out loadedContent);
            }
            var language = ResolveContentLanguage(loadedContent, converterContext.Language);
            urlBuilder.QueryCollection.Add(RoutingConstants.LanguageQueryParameter, language);

            // The node is built from the URL carrying the resolved language, so anything the
            // LinkItemNode constructor reads from the href sees that language.
            var value = new LinkItemNode((string)urlBuilder, linkItem.Title, linkItem.Target, linkItem.Text);

            // the language query string added above is removed again
            // so that the original link given by editors is passed on
            if (value.Href is not null)
            {
                var builder = new UrlBuilder(value.Href);
                // Only the parameter added above is removed, because links that already had one
                // returned earlier. This restores the editor's original href.
                builder.QueryCollection.Remove(RoutingConstants.LanguageQueryParameter);
                value.Href = (string)builder;
            }
            return value;
        }

        public override object Flatten()
        {
            if (!(ConverterContext is ContentGraphConverterContext))
            {
                // Other converter contexts get the base flattening, so the embedded model is
                // attached only for content graph exports.
                return base.Flatten();
            }

            if (Value?.ContentLink != null)
            {
                // ExpandedValue stays null when Expand was not called or declined to embed. In
                // that case the content link is flattened without embedded content.
                Value.ContentLink.Expanded = ExpandedValue;
            }

            // The node itself is returned, with any embedded model nested under its content link.
            return Value;
        }
    }
}
