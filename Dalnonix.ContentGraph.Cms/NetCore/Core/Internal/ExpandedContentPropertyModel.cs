/*
 * Turns referenced content into a Content API model for content graph expansion, or returns null
 * when that content should not be expanded. ExpandProperty loads the context's root content and
 * asks ShouldContentBeExpanded whether the target can be included. If the root is not published,
 * it swaps in the common draft of the target in the root's language branch. The resolved converter
 * then builds the model, every filter except ExpandMasterLanguageModelFilter runs on it, and the
 * model is flagged as a common draft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

public static class ExpandedContentPropertyModel
{
    /// <summary>
    /// Converts a content expanded property to a content API model.
    /// </summary>
    /// <param name="contentLoader"><see cref="IContentLoader" />.</param>
    /// <param name="contentVersionRepo"><see cref="IContentVersionRepository" />.</param>
    /// <param name="content">
    /// The content to be converted.
    /// </param>
    /// <param name="context">
    /// The converter context.
    /// </param>
    /// <param name="contentConverterResolver"><see cref="IContentConverterResolver" />.</param>
    /// <param name="contentApiModelFilters"><see cref="IContentApiModelFilter" />.</param>
    /// <param name="conventionRepository"><see cref="ConventionRepository" />.</param>
    /// <param name="contentTypeRepository"><see cref="IContentTypeRepository" />.</param>
    /// <returns>
    /// The <see cref="ContentApiModel"/>.
    /// </returns>
    public static ContentApiModel ExpandProperty(
        IContentLoader contentLoader,
        IContentVersionRepository contentVersionRepo,
        IContent content,
        ContentGraphConverterContext context,
        IContentConverterResolver contentConverterResolver,
        IEnumerable<IContentApiModelFilter> contentApiModelFilters,
        ConventionRepository conventionRepository,
        IContentTypeRepository contentTypeRepository)
    {
        // The TryGet result is not checked, so a root that cannot be loaded leaves rootContent
        // null and skips every root-based condition below.
        contentLoader.TryGet<IContent>(context.RootContentReference, out var rootContent);

        if (!ShouldContentBeExpanded(content, rootContent, conventionRepository, contentTypeRepository))
        {
            return null;
        }

        var contentConverter = contentConverterResolver.Resolve(content);
        IContent localizedContent = content;

        // Non-published roots, such as a draft being previewed, expand the common draft of the
        // target in the root's language branch. If no such draft exists, the content that was
        // passed in is kept.
        if (rootContent is IVersionable versionable && versionable.Status != VersionStatus.Published)
        {
            var expandedVersion = contentVersionRepo.LoadCommonDraft(content.ContentLink, rootContent.LanguageBranch());
            if (expandedVersion != null)
            {
                var expandedContentLink = expandedVersion.ContentLink;
                localizedContent = contentLoader.Get<IContent>(expandedContentLink);
            }
        }

        var contentApiModel = contentConverter.Convert(localizedContent, context);

        // Filters run in enumeration order, and each one changes the model in place.
        foreach (var filter in contentApiModelFilters.Where(f => f is not ExpandMasterLanguageModelFilter))
        {
            filter.Filter(contentApiModel, context);
        }

        // This flag is set on every returned model, whether or not a draft version was actually
        // loaded.
        contentApiModel.Properties["IsCommonDraft"] = true;

        return contentApiModel;
    }

    private static bool ShouldContentBeExpanded(
        IContent content,
        IContent rootContent,
        ConventionRepository conventionRepository,
        IContentTypeRepository contentTypeRepository)
    {
        // Null or deleted content is never expanded.
        if (content == null || content.IsDeleted)
            return false;

        var contentType = contentTypeRepository.Load(content.ContentTypeID);
        // The convention check applies only when the content type has a model type, so types
        // without one pass through to the next checks.
        if (contentType is { ModelType: not null } && !conventionRepository.ShouldSerializeContentType(contentType.ModelType))
        {
            return false;
        }

        // Content that is not IVersionable is expanded once it clears the type check, with no
        // status or expiry rules.
        if (content is not IVersionable versionable)
            return true;

        // A published root never exposes an unpublished target, but an unpublished root may.
        if (rootContent is IVersionable { Status: VersionStatus.Published } && versionable.Status != VersionStatus.Published)
        {
            return false;
        }
        
        // Expiry is compared against local DateTime.Now. A target whose StopPublish was one minute
        // ago is excluded, and one with no StopPublish never expires.
        if (versionable.StopPublish != null && versionable.StopPublish.Value < DateTime.Now)
        {
            return false;
        }

        return true;
    }
}
