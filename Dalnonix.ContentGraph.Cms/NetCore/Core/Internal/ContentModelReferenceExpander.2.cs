/*
 * Turns a ContentModelReference into an expanded ContentApiModel, or returns null when the
 * reference has no Id, fails the personalization access check, points to content that cannot be
 * loaded, or lies deeper than the allowed expansion depth. A converter context that is not a
 * ContentGraphConverterContext is first wrapped in a root expandable-field context, so that the
 * depth counters exist. A child context is then built for the loaded content with the "*" argument
 * and the current and allowed depth levels. ExpandedContentPropertyModel.ExpandProperty does the
 * actual expansion with the loader, version repository, converter resolver and model filters held
 * here.
 */
using System.Collections.Generic;
using System.Globalization;
using EPiServer;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Microsoft.Extensions.Options;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    internal class ContentModelReferenceExpander : IContentModelReferenceExpander
    {
        private readonly IContentLoader _contentLoader;
        private readonly IContentVersionRepository _contentVersionRepo;
        private readonly IContentConverterResolver _contentConverterResolver;
        private readonly IEnumerable<IContentApiModelFilter> _contentApiModelFilters;
        private readonly IContentGraphConverterContextFactory _cgConverterContextFactory;
        private readonly IContentSecurityRepository _contentSecurityRepository;
        /// <summary>
        /// Supplies ContentVersionSyncMode, which is passed to both context factory calls in
        /// Expand.
        /// </summary>
        private readonly IOptions<QueryOptions> _cgOptions;

        public ContentModelReferenceExpander(
            IContentLoader contentLoader,
            IContentVersionRepository contentVersionRepo,
            IContentConverterResolver contentConverterResolver,
            IContentGraphConverterContextFactory cgConverterContextFactory,
            IEnumerable<IContentApiModelFilter> contentApiModelFilters,
            IContentSecurityRepository contentSecurityRepository,
            IOptions<QueryOptions> cgOptions)
        {
            _contentLoader = contentLoader;
            _contentVersionRepo = contentVersionRepo;
            _contentConverterResolver = contentConverterResolver;
            _contentApiModelFilters = contentApiModelFilters;
            _cgOptions = cgOptions;
            _cgConverterContextFactory = cgConverterContextFactory;
            _contentSecurityRepository = contentSecurityRepository;
        }

        /// <summary>
        /// The checks run in order: reference and Id, then access validation, then loading, then
        /// depth. Each failing check returns null instead of throwing, so a caller sees a skipped
        /// reference the same way whatever the cause.
        /// </summary>
        public ContentApiModel Expand(
            ConverterContext converterContext,
            ContentModelReference contentModelReference,
            CultureInfo language)
        {
            if (contentModelReference == null || contentModelReference.Id == null)
            {
                return null;
            }

            var validator = CreatePersonalizedContentValidator(); // instantiate a validator for personalized content validation
            // Only Id and ProviderName go into the reference here; the version is set on the next
            // line.
            var contentReference = new ContentReference(contentModelReference.Id.Value, contentModelReference.ProviderName);

            contentReference.WorkID = contentModelReference.WorkId.GetValueOrDefault(); // If no workId specified, the default value is 0. It will get the published version.

            // The validator compares the access entry names of the containing content, taken from
            // the context's ContentReference, with those of the referenced content. A false result
            // drops the reference before any loading is done.
            if (!validator.Validate(converterContext.ContentReference, contentReference))
            {
                return null;
            }

            // The content is loaded in the requested language with the WorkID set above, so a
            // given WorkId selects that version.
            var content = _contentLoader.Get<IContent>(contentReference, language);
            if (content == null)
            {
                return null;
            }

//This is a trick to avoid two problems:
//1. Expansion recursively dives into complex property, such as ContentArea, Block. If that property can reference same non expanded content (e.g. typical SEO metatags image) => endless recursion => stackoverflow
//2. We do not have workId, only content reference. It is impossible to restore exactly the same content version whichever doesn't participate in any of draft, pending, or published state.
            if (converterContext == null || !(converterContext is ContentGraphConverterContext)) 
            {
                // The literal arguments null, the empty string and 1 are passed to the factory as
                // they stand.
                converterContext = _cgConverterContextFactory.CreateRootExpandableFieldConverterContext(converterContext, converterContext.ContentReference, null, "", 1, _cgOptions.Value.ContentVersionSyncMode);
            }
            var currentConverterContext = (ContentGraphConverterContext)converterContext;
            // Expansion stops only once the current level is strictly greater than the allowed
            // level. For example, current 3 with allowed 2 returns null, while current 2 with
            // allowed 2 still expands. This is what bounds the recursion described in the comment
            // above.
            if (currentConverterContext.CurrentDeepLevels > currentConverterContext.AllowedDeepLevels)
            {
                return null;
            }

            // The child context is keyed to content.ContentLink, the link of the loaded item, and
            // not to the incoming reference. The current level is passed unchanged, so any change
            // to the depth is left to the factory.
            var referenceConverterContext = _cgConverterContextFactory.CreateExpandableFieldConverterContext(currentConverterContext, content.ContentLink,
                string.Empty, "*", currentConverterContext.CurrentDeepLevels,
                currentConverterContext.AllowedDeepLevels, _cgOptions.Value.ContentVersionSyncMode);

            return ExpandedContentPropertyModel.ExpandProperty(_contentLoader, _contentVersionRepo, content,
                referenceConverterContext, _contentConverterResolver, _contentApiModelFilters);
        }

        /// <summary>
        /// A new validator is built on each Expand call; it holds nothing but the security
        /// repository.
        /// </summary>
        private PersonalizedContentValidator CreatePersonalizedContentValidator()
        {
            return new PersonalizedContentValidator(_contentSecurityRepository);
        }
    }
}
