/*
 * Turns a content reference held in a property into a fully expanded content model. It builds a
 * reference from the id, the work id (0 when absent) and the provider. It then loads the content
 * in the requested language with fallback and checks that it may be embedded in the content being
 * converted. Next it enforces the depth limit of the graph converter context. Finally it creates a
 * child context that expands every field and hands the work to
 * ExpandedContentPropertyModel.ExpandProperty. Each failed check returns null instead of throwing.
 */
using System.Globalization;
using EPiServer;
using EPiServer.Core;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using EPiServer.DataAbstraction;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

internal class ContentModelReferenceExpander : IContentModelReferenceExpander
{
    private readonly IContentLoader _contentLoader;
    private readonly IContentVersionRepository _contentVersionRepo;
    /// <summary>
    /// Kept as an accessor and invoked only inside Expand, so the resolver is obtained at call time
    /// rather than at construction.
    /// </summary>
    private readonly ServiceAccessor<IContentConverterResolver> _contentConverterResolver;
    private readonly IEnumerable<IContentApiModelFilter> _contentApiModelFilters;
    private readonly IContentGraphConverterContextFactory _cgConverterContextFactory;
    private readonly IOptions<QueryOptions> _cgOptions;
    private readonly ConventionRepository _conventionRepository;
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly PersonalizedContentValidator _personalizedContentValidator;

    public ContentModelReferenceExpander(
        IContentLoader contentLoader,
        IContentVersionRepository contentVersionRepo,
        ServiceAccessor<IContentConverterResolver> contentConverterResolver,
        IContentGraphConverterContextFactory cgConverterContextFactory,
        IEnumerable<IContentApiModelFilter> contentApiModelFilters,
        IOptions<QueryOptions> cgOptions,
        ConventionRepository conventionRepository,
        IContentTypeRepository contentTypeRepository,
        PersonalizedContentValidator personalizedContentValidator)
    {
        _contentLoader = contentLoader;
        _contentVersionRepo = contentVersionRepo;
        _contentConverterResolver = contentConverterResolver;
        _contentApiModelFilters = contentApiModelFilters;
        _cgOptions = cgOptions;
        _cgConverterContextFactory = cgConverterContextFactory;
        _conventionRepository = conventionRepository;
        _contentTypeRepository = contentTypeRepository;
        _personalizedContentValidator = personalizedContentValidator;
    }

    public ContentApiModel Expand(
        IPropertyModel propertyModel,
        ConverterContext converterContext,
        ContentModelReference contentModelReference,
        CultureInfo language)
    {
        // A null reference, or one without an id, cannot be resolved into a ContentReference.
        if (contentModelReference == null || !contentModelReference.Id.HasValue)
        {
            return null;
        }

        ContentReference reference = ContentReferenceUtils.Create(
            contentModelReference.Id.Value,
            contentModelReference.WorkId ?? 0,
            contentModelReference.ProviderName);

        // Get content language version for reference first before validation for self-reference
        if (!_contentLoader.TryGetContentWithFallback(
                reference,
                language,
                out IContent content))
        {
            return null;
        }

        // The check compares the loaded version's own link with the reference of the content
        // currently being converted.
        if (!_personalizedContentValidator.CanEmbed(content.ContentLink, converterContext.ContentReference))
        {
            return null;
        }

        // Apply the same level checking in `ContentGraphConverter.Convert`
        if (converterContext is not ContentGraphConverterContext cgConverterContext
            || cgConverterContext.CurrentDeepLevels > cgConverterContext.AllowedDeepLevels)
        {
            return null;
        }

        // The current and allowed depths are passed through unchanged. An empty name with expand
        // "*" asks for every field of the referenced content, and the configured version sync mode
        // travels with the child context.
        var childContext = _cgConverterContextFactory.CreateExpandableFieldConverterContext(
            propertyModel,
            cgConverterContext,
            content.ContentLink,
            fieldsToSelect: string.Empty,
            fieldsToExpand: "*",
            cgConverterContext.CurrentDeepLevels,
            cgConverterContext.AllowedDeepLevels,
            _cgOptions.Value.ContentVersionSyncMode);

        // The loaded content, not the original reference, is expanded, so the language chosen by
        // fallback carries through.
        return ExpandedContentPropertyModel.ExpandProperty(
            _contentLoader,
            _contentVersionRepo,
            content,
            childContext,
             _contentConverterResolver.Invoke(),
             _contentApiModelFilters,
             _conventionRepository,
             _contentTypeRepository);
    }
}
