/*
 * Builds the list of CMS content types eligible for syncing and keeps it under one key in a shared
 * synchronized cache. A type qualifies by supported base type, the convention include and exclude
 * rules, not being a system type, and having a valid name. Save and delete events from the content
 * type repository, and convention changes, remove that key so the next read rebuilds the list. On
 * request, the list is compared with a fresh unvalidated one, and each type dropped for its name
 * is reported to the log, the logging sender and the running indexing job. GetDescendants filters
 * the same cached list.
 */
using EPiServer.DataAbstraction;
using EPiServer.Framework.Cache;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.Core.Internal;

[ServiceConfiguration(typeof(IContentTypeLoader), Lifecycle = ServiceInstanceScope.Transient)]
public class ContentTypeLoader : IContentTypeLoader, IDisposable
{
    /// <summary>
    /// The whole eligible list lives under this single key, and every clear path removes exactly
    /// this key.
    /// </summary>
    private const string CacheKey = "CG:ContentTypeLoader:*";
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly ISynchronizedObjectInstanceCache _cache;
    private readonly ConventionRepository _conventionRepository;
    private readonly ILogger<ContentTypeLoader> _logger;
    private readonly ILoggingSender _loggingSender;
    private readonly HashSet<string> _supportedContentBaseTypes;
    /// <summary>
    /// Built-in types excluded by name whatever the conventions say.
    /// </summary>
    private readonly HashSet<string> _systemContentTypes = new HashSet<string>{"SysRoot", "SysRecycleBin"};
    private readonly IContentTypeNameValidator _contentTypeNameValidator;
    private readonly Job.ContentSynchronization.IGraphSynchronizationContextAccessor _synchronizationContextAccessor;

    /// <summary>
    /// Resolves the name validator and the synchronization context accessor from the service
    /// provider, then delegates to the internal constructor.
    /// </summary>
    public ContentTypeLoader(
        IServiceProvider serviceProvider,
        IContentTypeRepository contentTypeRepository,
        IContentSerializer contentSerializer,
        ILoggingSender loggingSender,
        ISynchronizedObjectInstanceCache cache,
        ConventionRepository conventionRepository,
        ILogger<ContentTypeLoader> logger) : this(contentTypeRepository, contentSerializer, loggingSender, cache, conventionRepository, logger, serviceProvider.GetRequiredService<IContentTypeNameValidator>(), serviceProvider.GetRequiredService<Job.ContentSynchronization.IGraphSynchronizationContextAccessor>())
    {
    }

    internal ContentTypeLoader(
        IContentTypeRepository contentTypeRepository,
        IContentSerializer contentSerializer,
        ILoggingSender loggingSender,
        ISynchronizedObjectInstanceCache cache,
        ConventionRepository conventionRepository,
        ILogger<ContentTypeLoader> logger,
        IContentTypeNameValidator contentTypeNameValidator,
        Job.ContentSynchronization.IGraphSynchronizationContextAccessor graphSynchronizationContextAccessor)
    {
        _contentTypeRepository = contentTypeRepository;
        _loggingSender = loggingSender;
        _cache = cache;
        _conventionRepository = conventionRepository;
        _logger = logger;
        _contentTypeNameValidator = contentTypeNameValidator;
        _synchronizationContextAccessor = graphSynchronizationContextAccessor;
        // Base types are matched as strings against t.Base.ToString(), so the set is built once
        // per instance for fast lookups.
        _supportedContentBaseTypes = contentSerializer.SupportedContentBaseTypes.ToHashSet();
        // These repository events are static, so the handlers stay attached to this instance until
        // Dispose detaches them.
        ContentTypeRepository.ContentTypeSaved += ClearCache;
        ContentTypeRepository.ContentTypeDeleted += ClearCache;
        conventionRepository.OnConventionsChange += ClearCache;
    }

    internal void ClearCache()
    {
        _cache.Remove(CacheKey);
    }

    private void ClearCache(object? sender, ContentTypeEventArgs e)
    {
        ClearCache();
    }

    private void ClearCache(object? sender, ConventionChangeEventArgs e)
    {
        ClearCache();
    }

    public ContentType[] GetContentTypes(bool logUnsupportedContentTypes = false)
    {
        // With ReadStrategy.Wait, concurrent callers on a cache miss wait for one build of the
        // list instead of each running the factory.
        var eligibleContentTypes = _cache.ReadThrough(CacheKey, () =>
        {
            // When conventions exclude every type, an empty array is cached and the name report
            // below is also skipped.
            if (_conventionRepository.IsExcludeAllContentType())
            {
                return [];
            }

            return GetEligibleContentTypes()
                .Where(t => _contentTypeNameValidator.IsContentTypeNameValid(t.Name))
                .ToArray();
        }, ReadStrategy.Wait);

        // The reporting pass rebuilds the eligible list without name validation, so the difference
        // is the set rejected by the validator. For example, an eligible list {ArticlePage, 1Page}
        // against cached {ArticlePage} yields one warning for 1Page.
        if (logUnsupportedContentTypes && !_conventionRepository.IsExcludeAllContentType())
        {
            foreach (var item in GetEligibleContentTypes().Except(eligibleContentTypes))
            {
                _logger.LogWarning(
                    "Content type with name {Name} and Guid {Guid} was not synchronized, because the name is reserved or contains unsupported characters. Content type names must follow the pattern ^[^0-9][a-zA-Z0-9]+\\z",
                    item.Name,
                    item.GUID);
                _loggingSender.Send(
                    LoggingType.Error,
                    $"Content type with name {item.Name} and Guid {item.GUID} was not synchronized, because the name is reserved or contains unsupported characters");
                // Outside an indexing job no such context exists, and the null-conditional call
                // skips recording the warning.
                _synchronizationContextAccessor.GetContext<Job.ContentSynchronization.GraphIndexingJobSynchronizationContext>()?.AddContentTypeWarning(item, Job.ContentSynchronization.GraphSynchronizationErrorType.Skipped, "Skipped since the name is reserved or contains unsupported characters. Name must follow the pattern ^[^0-9][a-zA-Z0-9]+\\z");
            }
        }

        return eligibleContentTypes;
    }

    public ContentType[] GetDescendants(ContentType ancestor)
    {
        // The ancestor itself is left out. If the ancestor has no model type, nothing is returned,
        // because no type can then be assigned to it.
        return GetContentTypes().Where(t => t != ancestor && ancestor.ModelType != null && ancestor.ModelType.IsAssignableFrom(t.ModelType)).ToArray();
    }

    public void Dispose()
    {
        ContentTypeRepository.ContentTypeSaved -= ClearCache;
        ContentTypeRepository.ContentTypeDeleted -= ClearCache;
        GC.SuppressFinalize(this);
    }

    private ContentType[] GetEligibleContentTypes()
    {
        // A null exclusion list is treated as empty.
        var excludedContentTypes = _conventionRepository.GetExplicitlyExcludedContentTypes() ?? Enumerable.Empty<Type>();

        var onlyIncludedContentTypes = _conventionRepository.GetOnlyIncludeTypes();
        // All four filters must pass: a supported base type, not explicitly excluded, in the
        // include list when one is set, and not a system type name.
        return _contentTypeRepository.List()
            .Where(t =>
                _supportedContentBaseTypes.Contains(t.Base.ToString())
                && !excludedContentTypes.Contains(t.ModelType)
                && (!_conventionRepository.HasSetOnlyInclude() || onlyIncludedContentTypes.Contains(t.ModelType))
                && !_systemContentTypes.Contains(t.Name))
            .ToArray();
    }
}
