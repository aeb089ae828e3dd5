/*
 * Runs a full content indexing job against the content graph. Start visits every site definition,
 * plus SiteDefinition.Empty for content outside any site, and makes each one current while Index
 * runs for it. Index takes the index targets that belong to that site, expands them per enabled
 * language, and optionally expands them to all content versions. It then splits the references
 * into chunks of 1000 for BuildIndexBatch. BuildIndexBatch loads the items, filters them, removes
 * duplicates and sends them to the content indexer in groups of 100, turning every outcome into a
 * Response. SendIndexingJobResult can then push the journal ids of the successful responses as one
 * job result.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging.Compatibility;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;
using Microsoft.Extensions.Options;

namespace Dalnonix.ContentGraph.Cms.Services
{
    [ServiceConfiguration(typeof(IContentIndexingJobService))]
    public class ContentIndexingJobService : IContentIndexingJobService
    {
        private readonly ISiteDefinitionRepository _siteDefinitionRepository;
        private readonly ISiteDefinitionResolver _siteDefinitionResolver;
        private readonly IContentLoader _contentLoader;
        private readonly IContentVersionRepository _contentVersionRepository;
        private readonly IContentIndexer _contentIndexer;
        private readonly IContentTypeLoader _contentTypeLoader;
        private readonly ILanguageBranchRepository _languageBranchRepository;
        private readonly IClient _client;
        private readonly ILoggingSender _loggingSender;
        private readonly IOptions<QueryOptions> _queryOption;
        private readonly ISiteDefinitionIndexer _siteDefinitionIndexer;
        /// <summary>
        /// Maximum number of items per IndexAsync call. Reference chunks loaded from the repository
        /// use a separate size of 1000.
        /// </summary>
        private const int ContentBatchSize = 100;

        private static readonly ILog _logger = LogManager.GetLogger(typeof(ContentIndexingJobService));

        public ContentIndexingJobService(ISiteDefinitionRepository siteDefinitionRepository,
            ISiteDefinitionResolver siteDefinitionResolver, IContentIndexer contentIndexer, IContentLoader contentLoader,
            ILanguageBranchRepository languageBranchRepository, ISiteDefinitionIndexer siteDefinitionIndexer, IClient client,
            ILoggingSender loggingSender, IContentTypeLoader contentTypeLoader, IContentVersionRepository contentVersionRepository, IOptions<QueryOptions> queryOption)
        {
            _siteDefinitionRepository = siteDefinitionRepository;
            _contentIndexer = contentIndexer;
            _contentLoader = contentLoader;
            _siteDefinitionResolver = siteDefinitionResolver;
            _languageBranchRepository = languageBranchRepository;
            _siteDefinitionIndexer = siteDefinitionIndexer;
            _client = client;
            _loggingSender = loggingSender;
            _contentTypeLoader = contentTypeLoader;
            _contentVersionRepository = contentVersionRepository;
            _queryOption = queryOption;
        }

        /// <summary>
        /// Sites are indexed one after another because each async Index call is blocked on. The
        /// finally block restores the caller's current site even when indexing throws.
        /// </summary>
        public IEnumerable<Response> Start()
        {
            var currentSiteDefinition = SiteDefinition.Current;
            try
            {
                var siteDefinitions = _siteDefinitionRepository.List().ToList();
                // To find content that doesn't belongs to any site, we need to pass fake site definition with empty and null id
                siteDefinitions.Add(SiteDefinition.Empty);
                var results = new List<Response>();
                
                foreach (var siteDefinition in siteDefinitions)
                {
                    SiteDefinition.Current = siteDefinition;
                    var indexResults = Index(siteDefinition).GetAwaiter().GetResult();
                    results.AddRange(indexResults);
                }
                
                // Site definitions are indexed once, after all content passes. A null result is
                // left out of the returned list.
                var indexSiteDefResult = _siteDefinitionIndexer.IndexAsync().GetAwaiter().GetResult();
                if (indexSiteDefResult != null)
                {
                    results.Add(indexSiteDefResult);
                }
                return results;
            }
            finally
            {
                SiteDefinition.Current = currentSiteDefinition;
            }
        }

        /// <summary>
        /// The duplicate-tracking dictionary is created per call, so repeated index ids are
        /// suppressed within one site pass but not across passes.
        /// </summary>
        public async Task<IEnumerable<Response>> Index(SiteDefinition siteDefinition)
        {
            var indexedContent = new ConcurrentDictionary<string, bool>();
            var indexTargets = GetIndexTargets();
            var results = new List<Response>();
            foreach (var indexTarget in indexTargets)
            {
                // A target is processed only in the pass whose site Id equals its own; a target
                // with no site definition is processed in every pass.
                if (indexTarget.SiteDefinition != null && indexTarget.SiteDefinition.Id != siteDefinition.Id)
                    continue;

                foreach (var culture in indexTarget.Languages)
                {
                    var contentReferences = new List<ContentReference>();
                    // With draft sync on, each link is replaced by every version listed for it in
                    // the current language, so drafts become separate index items. With it off,
                    // only the links themselves are used.
                    if (_queryOption.Value.AllowSyncDraftContent)
                    {
                        foreach (var contentLink in indexTarget.ContentLinks)
                            contentReferences.AddRange(_contentVersionRepository.List(contentLink, culture?.Name).Select(x => x.ContentLink).ToList());
                    }
                    else
                        contentReferences = indexTarget.ContentLinks.ToList();
                    // References are loaded in chunks of 1000. The content sent to the indexer is
                    // regrouped into batches of 100 inside BuildIndexBatch.
                    var batches = Batch(contentReferences, 1000);
                    foreach (var batch in batches)
                    {
                        results.AddRange(await BuildIndexBatch(indexedContent, siteDefinition, indexTarget, culture, batch));
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Builds the key used to skip items already indexed in a pass. A published English item
        /// with GUID g gives "g_en_Published". A checked-out version with work id 12 gives
        /// "g_12_en_CheckedOut", so different draft versions stay distinct while a published item
        /// has a single key per language. Content that is not versionable gets the status
        /// NotCreated.
        /// </summary>
        protected virtual string GetIndexId(IContent content)
        {
            var language = content is ILocalizable localizableContent ? $"_{localizableContent.Language.Name}" : string.Empty;
            var status = content is IVersionable versionableContent ? versionableContent.Status : VersionStatus.NotCreated;

            if (status != VersionStatus.Published)
                return $"{content.ContentGuid}_{content.ContentLink?.WorkID}{language}_{status}";

            return $"{content.ContentGuid}{language}_{status}";
        }

        /// <summary>
        /// Builds one target per site, covering its start page and all of its descendants. It adds
        /// one more target, tied to SiteDefinition.Empty, for content under the root page. Every
        /// target shares the same enabled-language list.
        /// </summary>
        public IEnumerable<IndexTarget> GetIndexTargets()
        {
            var siteDefs = _siteDefinitionRepository.List();
            // Start pages go into the ignore list so the root walk skips each site's tree where it
            // hangs directly under the root.
            var ignoreList = new HashSet<ContentReference>(siteDefs.SelectMany(s => new[] { s.StartPage }));
            var languages = _languageBranchRepository.ListEnabled().Select(x => x.Culture);

            var indexTargets = siteDefs.Select(site => new IndexTarget
            {
                ContentLinks = new[] { site.StartPage }.Concat(_contentLoader.GetDescendents(site.StartPage)),
                Languages = languages,
                SiteDefinition = site
            }).ToList();

            // The root target's links come from an iterator method, so the tree is walked again
            // each time they are enumerated, which happens once per language in Index.
            indexTargets.Add(new IndexTarget
            {
                ContentLinks = GetDescendents(ContentReference.RootPage, ignoreList),
                Languages = languages,
                SiteDefinition = SiteDefinition.Empty
            });
            return indexTargets;
        }

        /// <summary>
        /// Collects the journal ids of successful responses, pushes them under a new GUID, and
        /// returns that GUID only if the push succeeds. With no successes nothing is pushed, and an
        /// empty string is returned just as for a failed push.
        /// </summary>
        public async Task<string> SendIndexingJobResult(IEnumerable<Response> results)
        {
            var resultItems = new List<IndexingJobResultItem>();
            foreach (var resultItem in results)
            {
                if (resultItem != null && resultItem.Result == Result.Success)
                {
                    // Successful responses are cast to ValueResponse<StreamResponse>. A null Value
                    // still adds an item, with a null journal id.
                    var valueResponse = (ValueResponse<StreamResponse>)resultItem;
                    resultItems.Add(new IndexingJobResultItem { JournalId = valueResponse.Value?.JournalId });
                }
            }
            if (resultItems.Count > 0)
            {
                var indexingJobId = Guid.NewGuid().ToString();
                var indexingJobResult = await _client.PushIndexingJobResult(new IndexingJobResultModel { Id = indexingJobId, Details = resultItems });
                if (indexingJobResult != null && indexingJobResult.Result == Result.Success)
                {
                    return indexingJobId;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Failures are caught and reported as failed Responses, each logged and sent to the
        /// logging sender. A load failure ends the whole chunk, while a filtering failure skips
        /// only that item. Indexer failures are added to the list and logged, but not sent to the
        /// logging sender.
        /// </summary>
        private async Task<IEnumerable<Response>> BuildIndexBatch(ConcurrentDictionary<string, bool> indexedContent, SiteDefinition siteDefinition, IndexTarget target, CultureInfo culture, IEnumerable<ContentReference> batch)
        {
            var responseList = new List<Response>();
            var contents = new List<IContent>();
            try
            {
                var contentReferenceList = new List<ContentReference>();
                foreach (var contentLink in batch)
                {
                    // This ownership check runs only for targets without a site definition.
                    // Content that resolves to another site is left to that site's pass, and
                    // content that resolves to no site is kept.
                    if (target.SiteDefinition == null)
                    {
                        var contentSiteDef = _siteDefinitionResolver.GetByContent(contentLink, false);
                        if (contentSiteDef != null && contentSiteDef.Id != siteDefinition.Id)
                            continue;
                    }
                    contentReferenceList.Add(contentLink);
                }

                IList<IContent> contentList;
                
                try
                {
                    var contentTypes = _contentTypeLoader.GetContentTypes(false);

                    // Deleted items, and items whose content type is not in the loaded type list,
                    // are dropped before indexing.
                    contentList = new List<IContent>(_contentLoader.GetItems(contentReferenceList,
                        new LanguageSelector(culture.Name))).Where(o => !o.IsDeleted && contentTypes.Any(c => c.ID == o.ContentTypeID)).ToList();
                }
                catch (Exception contentLoadException)
                {
                    var errorMessage = "An exception occurred while loading content item(s): " + contentLoadException.Message + ".";
                    _logger.Error(errorMessage, contentLoadException);
                    _loggingSender.Send(LoggingType.Job, errorMessage, contentLoadException.StackTrace);
                    responseList.Add(new Response
                    {
                        Result = Result.Failed,
                        Error = new ResponseError { Message = errorMessage }
                    });
                    return responseList;
                }

                foreach (var content in contentList)
                {
                    try
                    {
                        // ShouldIndex runs first, so items without a link never reserve a key.
                        // TryAdd returns false for a key already seen, so only the first
                        // occurrence of each index id in this pass is sent.
                        if (ShouldIndex(content) && indexedContent.TryAdd(GetIndexId(content), true))
                        {
                            contents.Add(content);
                        }
                    }
                    catch (Exception ex)
                    {
                        var errorMessage =
                            $"An exception occurred while filtering content: {content.ContentLink}. {ex.Message}.";
                        _logger.Error(errorMessage, ex);
                        _loggingSender.Send(LoggingType.Job, errorMessage, ex.StackTrace);
                        responseList.Add(new Response
                        {
                            Result = Result.Failed,
                            Error = new ResponseError { Message = errorMessage }
                        });
                    }
                }

                if (contents.Any())
                {
                    const string errorMessageFormat = "An error while sync content. Status: {0}, message: {1}.";
                    
                    // For example, 250 items become three IndexAsync calls with 100, 100 and 50
                    // items.
                    foreach (var contentBatch in Batch(contents, ContentBatchSize))
                    {
                        var syncResults = await _contentIndexer.IndexAsync(contentBatch, true);
                        foreach (var syncResult in syncResults)
                        {
                            // Results that are neither Failed nor Success are neither reported nor
                            // returned.
                            if (syncResult.Result == Result.Failed)
                            {
                                var errorDetails = string.Format(errorMessageFormat, syncResult.Error?.Status, syncResult.Error?.Message);
                                responseList.Add(new Response
                                {
                                    Result = Result.Failed,
                                    Error = new ResponseError { Message = errorDetails }
                                });
                                _logger.Error(errorDetails);
                            }
                            else if (syncResult.Result == Result.Success)
                            {
                                responseList.Add(syncResult);
                            }
                        }
                    }
                }
                return responseList;
            }
            catch (Exception ex)
            {
                var errorMessage = "An exception occurred while indexing content: " + ex.Message + ".";
                _logger.Error(errorMessage, ex);
                _loggingSender.Send(LoggingType.Job, errorMessage, ex.StackTrace);
                responseList.Add(new Response
                {
                    Result = Result.Failed,
                    Error = new ResponseError { Message = errorMessage }
                });
                return responseList;
            }
        }

        private IEnumerable<ContentReference> GetDescendents(ContentReference startingPoint, HashSet<ContentReference> ignoreList)
        {
            // Children are listed using the master language only; the GetDescendents call below
            // takes no language selector.
            var children = _contentLoader.GetChildren<IContent>(startingPoint, LanguageSelector.MasterLanguage()).Select(c => c.ContentLink);

            foreach (var child in children)
            {
                // Only direct children of the starting point are checked against the ignore list.
                // A skipped child's whole subtree is left out, but matches deeper down come
                // through the descendants call unchecked.
                if (ignoreList.Contains(child))
                    continue;

                yield return child;

                foreach (var descendent in _contentLoader.GetDescendents(child))
                {
                    yield return descendent;
                }
            }
        }

        protected bool ShouldIndex(IContent content)
        {
            // Returns false for null content and for a null or empty content link.
            return !ContentReference.IsNullOrEmpty(content?.ContentLink);
        }

        /// <summary>
        /// Splits a sequence lazily into groups of size, which must be positive. Five items with
        /// size 2 yield [a,b], [c,d] and [e]. Each full group is yielded as its own array, and a
        /// new array is allocated for the next group, so earlier groups are not overwritten. The
        /// last partial group is trimmed with Take, and an empty source yields nothing.
        /// </summary>
        protected IEnumerable<IEnumerable<TSource>> Batch<TSource>(IEnumerable<TSource> source, int size)
        {
            TSource[] bucket = null;
            var count = 0;

            foreach (var item in source)
            {
                if (bucket == null)
                    bucket = new TSource[size];

                bucket[count++] = item;
                if (count != size)
                    continue;

                yield return bucket;
                bucket = null;
                count = 0;
            }

            if (bucket != null && count > 0)
                yield return bucket.Take(count);
        }
    }
}
