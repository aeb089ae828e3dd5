/*
 * Runs a full content indexing pass. Start visits every site definition plus SiteDefinition.Empty,
 * makes each the current site, and blocks on Index for it. Index builds the index targets, splits
 * each target's links into chunks of 1000 per enabled language, and runs BuildIndexBatch for all
 * chunks concurrently. A dictionary shared by those chunks lets each item and language through
 * only once per Index call. BuildIndexBatch loads, filters and sends content in groups of 100,
 * turning failures into error Responses instead of throwing. SendIndexingJobResult then records
 * the journal ids of successful batches under a new job id.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging.Compatibility;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;
using Dalnonix.Query.Synchronizer.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Dalnonix.Query.Synchronizer.Services
{
    [ServiceConfiguration(typeof(IContentIndexingJobService), Lifecycle = ServiceInstanceScope.Singleton)]
    public class ContentIndexingJobService : IContentIndexingJobService
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ContentIndexingJobService));

        private readonly ISiteDefinitionRepository _siteDefinitionRepository;
        private readonly ISiteDefinitionResolver _siteDefinitionResolver;
        private readonly IContentLoader _contentLoader;
        private readonly IContentIndexer _contentIndexer;
        private readonly ILanguageBranchRepository _languageBranchRepository;
        private readonly IClient _client;
        private readonly LoggingSender _loggingSender;

        public ContentIndexingJobService(
            ISiteDefinitionRepository siteDefinitionRepository,
            ISiteDefinitionResolver siteDefinitionResolver,
            IContentIndexer contentIndexer,
            IContentLoader contentLoader,
            ILanguageBranchRepository languageBranchRepository,
            IClient client,
            LoggingSender loggingSender)
        {
            _siteDefinitionRepository = siteDefinitionRepository;
            _contentIndexer = contentIndexer;
            _contentLoader = contentLoader;
            _siteDefinitionResolver = siteDefinitionResolver;
            _languageBranchRepository = languageBranchRepository;
            _client = client;
            _loggingSender = loggingSender;
        }

        /// <summary>
        /// This size is separate from the 1000-link loading chunks used in Index. Each loaded chunk
        /// is sent to the indexer in requests of at most this many items.
        /// </summary>
        private const int ContentBatchSize = 100;   //Index batch size

        public IEnumerable<Response> Start()
        {
            // The ambient site is captured so the finally block can restore it even when indexing
            // a site throws.
            var saveCurrentSiteDefinition = SiteDefinition.Current;

            try
            {
                var siteDefinitions = _siteDefinitionRepository.List().ToList();
                // Empty is appended so that the target for content outside every site, whose
                // SiteDefinition is Empty, has a pass with a matching Id.
                siteDefinitions.Add(SiteDefinition.Empty);

                var responseList = new List<Response>();
                foreach (var siteDefinition in siteDefinitions)
                {
                    // The current site is set before each pass so that code reading it during
                    // indexing sees the site being indexed. Blocking on Index finishes each site
                    // before the shared value changes again.
                    SiteDefinition.Current = siteDefinition;

                    //Index site level
                    IEnumerable<Response> resultCodes = Index(siteDefinition).GetAwaiter().GetResult();
                    responseList.AddRange(resultCodes);
                }

                return responseList;
            }
            finally
            {
                SiteDefinition.Current = saveCurrentSiteDefinition;
            }
        }

        public async Task<IEnumerable<Response>> Index(SiteDefinition siteDefinition)
        {
            // Entries are keyed by GetIndexId, so the first chunk to claim an item and language
            // wins and later chunks skip it. A new dictionary is created per call, so duplicates
            // across site passes are not tracked.
            var indexedContent = new ConcurrentDictionary<string, bool>();
            // Targets are rebuilt on every call, so each site pass reads the content tree again.
            var indexTargets = GetIndexTargets();
            var tasks = new List<Task>();

            //Index all specified targets
            foreach (IndexTarget indexTarget in indexTargets)
            {
                // A target is used only when it has no site, or when its site has the same Id as
                // the site of this pass.
                if (indexTarget.SiteDefinition != null && indexTarget.SiteDefinition.Id != siteDefinition.Id)
                {
                    continue;
                }
                foreach (var language in indexTarget.Languages)
                {
                    // Each chunk of up to 1000 links is loaded and indexed once per language. For
                    // example, 2500 links in 2 languages produce 3 chunks times 2 languages, which
                    // is 6 concurrent tasks.
                    foreach (var batch in Batch(indexTarget.ContentLinks, Math.Min(1000, 1000)))
                    {
                        tasks.Add(BuildIndexBatch(indexedContent, siteDefinition, indexTarget, language, batch));
                    }
                }
            }

            //Wait until all tasks are done
            await Task.WhenAll(tasks);

            var responseList = new List<Response>();

            //Chcek response
            foreach (var task in tasks)
            {
                // Every task in the list comes from BuildIndexBatch, so the cast holds, and after
                // WhenAll reading Result does not block.
                var batchResponse = ((Task<IEnumerable<Response>>)task).Result;
                // Chunks whose items were all filtered out return an empty list and add nothing.
                if (batchResponse != null && batchResponse.Any())
                {
                    responseList.AddRange(batchResponse);
                }
            }

            return responseList;
        }

        /// <summary>
        /// Get the id of an IContent
        /// </summary>
        /// <param name="content">The content get the index id for</param>
        /// <returns>The index id</returns>
        protected virtual string GetIndexId(IContent content)
        {
            // Example: a localizable item with no provider name in language "sv" gives
            // "_<guid>_sv". Content that is not localizable gets no language suffix.
            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}",
                content.ContentLink.ProviderName ?? "",
                content.ContentGuid,
                content is ILocalizable localizable ? "_" + localizable.Language.Name : string.Empty);
        }

        /// <summary>
        /// Get all the index content targets. These are the content links, languages and the site definitions.
        /// </summary>
        /// <returns>All the index content targets</returns>
        public IEnumerable<IndexTarget> GetIndexTargets()
        {
            var siteDefinitions = _siteDefinitionRepository.List();

            // Start pages of all sites are kept out of the root-level walk, which leaves each
            // site's tree to its own target.
            var ignoreList = new HashSet<ContentReference>(siteDefinitions.SelectMany(s => new[] { s.StartPage }));
            // All targets share the cultures of the enabled language branches, so each link is
            // tried in every enabled language. Each site target lists its start page first,
            // followed by its descendants.
            var languages = _languageBranchRepository.ListEnabled().Select(x => x.Culture);

            //Index for each sites
            var indexTargets = siteDefinitions.Select(
                site => new IndexTarget
                {
                    ContentLinks = new[] { site.StartPage }.Concat(_contentLoader.GetDescendents(site.StartPage)),
                    Languages = languages,
                    SiteDefinition = site
                }).ToList();

            //Index for the global
            indexTargets.Add(
                new IndexTarget
                {
                    ContentLinks = GetDescendents(ContentReference.RootPage, ignoreList),
                    Languages = languages,
                    SiteDefinition = SiteDefinition.Empty
                });

            // The global target's links come from an iterator, so the tree under the root page is
            // only read when Index enumerates it.
            return indexTargets;
        }

        /// <summary>
        /// Push indexing job's result to Graph QL
        /// </summary>
        /// <returns>Graph QL target indexing job id</returns>
        public async Task<string> SendIndexingJobResult(IEnumerable<Response> results)
        {
            var jobResultItemList = new List<IndexingJobResultItem>();

            foreach (var result in results)
            {
                if (result != null && result.Result == Result.Success)
                {
                    // Only success responses contribute, and each one must be a
                    // ValueResponse<StreamResponse>; otherwise this cast throws
                    // InvalidCastException.
                    var journalResponse = (ValueResponse<StreamResponse>)result;

                    jobResultItemList.Add(new IndexingJobResultItem()
                    {
                        JournalId = journalResponse.Value?.JournalId,
                    });
                }
            }

            // With no successful batches nothing is pushed and an empty string is returned. The
            // same happens when the push returns null or fails.
            if (jobResultItemList.Count > 0)
            {
                // The generated job id is sent with the details and returned only if the push
                // reports success.
                string indexingJobId = Guid.NewGuid().ToString();
                var response = await _client.PushIndexingJobResult(new IndexingJobResultModel()
                {
                    Id = indexingJobId,
                    Details = jobResultItemList
                });

                if (response != null && response.Result == Result.Success)
                {
                    return indexingJobId;
                }
            }

            return string.Empty;
        }

        private async Task<IEnumerable<Response>> BuildIndexBatch(
            ConcurrentDictionary<string, bool> indexedContent,
            SiteDefinition siteDefinition,
            IndexTarget target,
            CultureInfo culture,
            IEnumerable<ContentReference> batch)
        {
            var responseList = new List<Response>();

            try
            {
                // When the target has no site, each link is resolved to its site and dropped if it
                // belongs to a different site than the one being indexed. Links with no resolvable
                // site are kept.
                List<ContentReference> refs = new();
                foreach (var item in batch)
                {
                    if (target.SiteDefinition == null)
                    {
                        var site = _siteDefinitionResolver.GetByContent(item, false, false)!;
                        if (site != null && site.Id != siteDefinition.Id)
                        {
                            continue;
                        }
                    }

                    refs.Add(item);
                }
                List<IContent> contents;

                try
                {
                    // Items are loaded in the chunk's culture, and deleted items are removed
                    // before any filtering.
                    contents = new List<IContent>(_contentLoader.GetItems(refs, new LanguageSelector(culture.Name)))
                        .Where(o => !o.IsDeleted)
                        .ToList();
                }
                catch (Exception ex)
                {
                    // A load failure abandons the whole chunk; the error is written to both logs
                    // and returned as a single error response.
                    var message = string.Format("An exception occurred while loading content item(s): {0}.", ex.Message);
                    //Logging to error log
                    _logger.Error(message, ex);

                    //Logging to Graph QL
                    _loggingSender.Send(LoggingType.Error, message, ex.StackTrace, Base.LoggingLevel.Error);

                    responseList.Add(new Response()
                    {
                        Result = Result.Error,
                        Error = new ResponseError()
                        {
                            Message = message
                        }
                    });

                    return responseList;
                }

                List<IContent> contentForIndexing = new();

                foreach (IContent content in contents)
                {
                    // A failure on one item records an error response and moves on to the next
                    // item, so one bad item does not drop the rest.
                    try
                    {
                        // ShouldIndex runs first, so TryAdd reserves an id only for content that
                        // will actually be sent. The reservation is visible to chunks running
                        // concurrently.
                        if (ShouldIndex(content) && indexedContent.TryAdd(GetIndexId(content), true))
                        {
                            contentForIndexing.Add(content);
                        }
                    }
                    catch (Exception ex)
                    {
                        var message = $"An exception occurred while filtering content: {content.ContentLink}. {ex.Message}.";
                        _logger.Error(message, ex);

                        _loggingSender.Send(Base.LoggingType.Error, message, ex.StackTrace, Base.LoggingLevel.Error);

                        responseList.Add(new Response()
                        {
                            Result = Result.Error,
                            Error = new ResponseError()
                            {
                                Message = message
                            }
                        });
                    }

                }
                if (contentForIndexing.Any())
                {
                    var errorMessageFormat = "An error while sync content. Status: {0}, message: {1}.";

                    // Example: 250 items to index are sent as three requests of 100, 100 and 50
                    // items.
                    foreach (var batchForIndexing in Batch(contentForIndexing, ContentBatchSize))
                    {
                        var response = await _contentIndexer.IndexAsync(batchForIndexing);
                        // A null response is skipped, and a response that is neither Error nor
                        // Success is dropped without any record.
                        if (response != null)
                        {
                            if (response.Result == Result.Error)
                            {
                                // Indexer errors are rewritten into a new Response carrying the
                                // status and message. Unlike the other failures here, they go only
                                // to the local log.
                                string message = string.Format(errorMessageFormat, response.Error?.Status, response.Error?.Message);

                                responseList.Add(new Response()
                                {
                                    Result = Result.Error,
                                    Error = new ResponseError()
                                    {
                                        Message = message
                                    }
                                });

                                _logger.Error(message);
                            }
                            else if (response.Result == Result.Success)
                            {
                                responseList.Add(response);
                            }
                        }
                    }
                }

                return responseList;
            }
            catch (Exception ex)
            {
                // Any other failure, including one during site resolution or the indexer call,
                // ends the chunk. Responses gathered before it are kept, and one error response is
                // appended.
                var message = $"An exception occurred while indexing content: {ex.Message}.";
                _logger.Error(message, ex);

                _loggingSender.Send(Base.LoggingType.Error, message, ex.StackTrace, Base.LoggingLevel.Error);

                responseList.Add(new Response()
                {
                    Result = Result.Error,
                    Error = new ResponseError()
                    {
                        Message = message
                    }
                });

                return responseList;
            }
        }

        private IEnumerable<ContentReference> GetDescendents(ContentReference startingPoint, HashSet<ContentReference> ignoreList)
        {
            // Children are listed in the master language only. Each child not in the ignore list
            // is yielded, followed by all its descendants, so an ignored start page hides its
            // whole subtree.
            var children = _contentLoader.GetChildren<IContent>(startingPoint, LanguageSelector.MasterLanguage()).Select(c => c.ContentLink);
            foreach (var child in children)
            {
                if (ignoreList.Contains(child))
                {
                    continue;
                }

                yield return child;

                foreach (var descendent in _contentLoader.GetDescendents(child))
                {
                    yield return descendent;
                }
            }
        }

        protected bool ShouldIndex(IContent content)
        {
            // Content without a link is never indexed, and content that has no versions is always
            // indexed.
            if (ContentReference.IsNullOrEmpty(content?.ContentLink))
            {
                return false;
            }

            if (!(content is IVersionable versionable))
            {
                return true;
            }

            if (versionable.Status == VersionStatus.Published)
            {
                return true;
            }

            // A version that is not published is checked against the item loaded without a work
            // id, in the same language when the content is localizable. It is indexed only when
            // that load fails or the loaded item is not published. So a page that was never
            // published is indexed, while a draft of a published page is skipped.
            IVersionable currentPublishedContent = null;

            if (content is ILocalizable localizable)
            {
                var options = new LanguageSelector(localizable.Language.Name);
                if (_contentLoader.TryGet(
                    content.ContentLink.ToReferenceWithoutVersion(),
                    options,
                    out IContent contentInSpecificLanguage))
                {
                    currentPublishedContent = contentInSpecificLanguage as IVersionable;
                }
            }
            else
            {
                if (_contentLoader.TryGet(content.ContentLink.ToReferenceWithoutVersion(), out IContent contentWithoutLanguage))
                {
                    currentPublishedContent = contentWithoutLanguage as IVersionable;
                }
            }

            if (currentPublishedContent == null)
            {
                return true;
            }

            return currentPublishedContent.Status != VersionStatus.Published;
        }

        protected IEnumerable<IEnumerable<TSource>> Batch<TSource>(IEnumerable<TSource> source, int size)
        {
            // Buckets are allocated lazily, so an empty source yields no batches at all.
            TSource[] bucket = null;
            int count = 0;

            foreach (var item in source)
            {
                if (bucket == null)
                {
                    bucket = new TSource[size];
                }

                bucket[count++] = item;
                if (count != size)
                {
                    continue;
                }

                // A full bucket is yielded as the whole array, and a fresh array is started
                // afterwards, so batches already yielded are never overwritten.
                yield return bucket;

                bucket = null;
                count = 0;
            }
            if (bucket != null && count > 0)
            {
                // The last partial bucket is trimmed with Take, because its array still holds
                // unused default slots.
                yield return bucket.Take(count);
            }
        }
    }
}
