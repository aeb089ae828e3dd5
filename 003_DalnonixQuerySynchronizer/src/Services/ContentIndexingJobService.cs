/*
 * Pushes CMS content to the indexer for every site and for content outside any site. Start
 * switches the ambient current site to each site in turn and blocks on Index. Index splits each
 * matching target's links into 1000-link batches per enabled language and runs them concurrently,
 * sharing a dictionary of index ids so each language version is sent once. Each batch filters,
 * loads and selects content, then indexes it in chunks of 100, turning failures into Failed
 * responses instead of exceptions. SendIndexingJobResult then records the journal ids of
 * successful responses under a new job id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer;
using EPiServer.DataAbstraction;
using EPiServer.Logging.Compatibility;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Responses;
using Dalnonix.Query.Synchronizer.Core;
using System.Threading.Tasks;
using Dalnonix.Query.Base.Api.Models;
using EPiServer.Core;

namespace Dalnonix.Query.Synchronizer.Services
{
    [ServiceConfiguration(typeof(IContentIndexingJobService), Lifecycle = ServiceInstanceScope.Singleton)]
    public class ContentIndexingJobService : IContentIndexingJobService
    {
        /// <summary>
        /// Number of items sent per IndexAsync call inside a batch.
        /// </summary>
        private const int ContentBatchSize = 100;
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ContentIndexingJobService));
        private readonly ISiteDefinitionRepository _siteDefinitionRepository;
        private readonly ISiteDefinitionResolver _siteDefinitionResolver;
        private readonly IContentLoader _contentLoader;
        private readonly IContentIndexer _contentIndexer;
        private readonly ILanguageBranchRepository _languageBranchRepository;
        private readonly IClient _client;
        private readonly LoggingSender _loggingSender;

        public ContentIndexingJobService(ISiteDefinitionRepository siteDefinitionRepository,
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
        /// Runs Index synchronously for each site; the last is SiteDefinition.Empty, which picks up
        /// the target for content outside every site.
        /// </summary>
        public IEnumerable<Response> Start()
        {
            var currentSite = SiteDefinition.Current;
            try
            {
                var sites = _siteDefinitionRepository.List().ToList();
                sites.Add(SiteDefinition.Empty);

                var result = new List<Base.Api.Responses.Response>();
                foreach (var site in sites)
                {
                    // Setting the ambient site first lets code that reads SiteDefinition.Current
                    // during indexing see the site being indexed; the finally block restores the
                    // caller's site even when indexing throws.
                    SiteDefinition.Current = site;

                    var responses = Index(site).GetAwaiter().GetResult();
                    result.AddRange(responses);
                }

                return result;
            }
            finally
            {
                SiteDefinition.Current = currentSite;
            }
        }

        public async Task<IEnumerable<Response>> Index(SiteDefinition siteDefinition)
        {
            var indexedContent = new ConcurrentDictionary<string, bool>();
            var indexTargets = GetIndexTargets();

            var tasks = new List<Task>();
            foreach (var indexTarget in indexTargets)
            {
                // Targets bound to another site are skipped; the outside-site target carries
                // SiteDefinition.Empty, so it runs only while Empty is being indexed.
                if (indexTarget.SiteDefinition != null && indexTarget.SiteDefinition.Id != siteDefinition.Id)
                    continue;

                foreach (var culture in indexTarget.Languages)
                {
                    // Example: a site with 2500 links and two languages produces six tasks,
                    // batches of 1000, 1000 and 500 for each language.
                    foreach (var batch in Batch(indexTarget.ContentLinks, 1000))
                    {
                        tasks.Add(BuildIndexBatch(indexedContent, siteDefinition, indexTarget, culture, batch));
                    }
                }
            }

            await Task.WhenAll(tasks);

            var result = new List<Response>();
            foreach (var task in tasks)
            {
                // Every task comes from BuildIndexBatch, so the cast to its result type holds, and
                // WhenAll has already completed them, so Result does not block.
                var responses = ((Task<IEnumerable<Response>>)task).Result;
                if (responses != null && responses.Any())
                {
                    result.AddRange(responses);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the key from provider name, content GUID and, for localizable content, the
        /// language: with no provider name and language en, the id is an underscore, the GUID, then
        /// _en.
        /// </summary>
        protected virtual string GetIndexId(IContent content)
        {
            var localizable = content as ILocalizable;
            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}",
                                                                content.ContentLink.ProviderName ?? "",
                                                                content.ContentGuid,
                                                                localizable != null ? "_" + localizable.Language.Name : string.Empty);
        }

        /// <summary>
        /// Builds one target per site covering its start page and all its descendants in every
        /// enabled language, plus one target for content under the root that lies outside every
        /// site start page.
        /// </summary>
        public IEnumerable<IndexTarget> GetIndexTargets()
        {
            var sites = _siteDefinitionRepository.List();

            // Start pages form the ignore set so whole site trees are left out of the outside-site
            // target.
            var startPages = new HashSet<ContentReference>(sites.SelectMany(s => new[] { s.StartPage }));

            var languages = _languageBranchRepository.ListEnabled().Select(x => x.Culture);

            // All site content
            var target = sites
                .Select(site => new IndexTarget
                {
                    ContentLinks = new[] { site.StartPage }.Concat(_contentLoader.GetDescendents(site.StartPage)),
                    Languages = languages,
                    SiteDefinition = site
                }).ToList();

            // Everything not in a site
            target.Add(new IndexTarget
            {
                ContentLinks = GetDescendents(ContentReference.RootPage, startPages),
                Languages = languages,
                SiteDefinition = SiteDefinition.Empty
            });

            return target;
        }

        /// <summary>
        /// Collects the journal id of each Ok response and, when there is at least one, pushes them
        /// under a fresh GUID job id. Returns that id only when the push succeeds; otherwise, or
        /// when no response is Ok, returns an empty string.
        /// </summary>
        public async Task<string> SendIndexingJobResult(IEnumerable<Base.Api.Responses.Response> results)
        {
            var responseDetails = new List<IndexingJobResultItem>();
            foreach (var result in results)
            {
                if (result != null && result.Result == Base.Api.Responses.Result.Ok)
                {
                    // Ok responses here must be the indexer's ValueResponse<StreamResponse>; any
                    // other Ok response type makes this cast throw.
                    var streamResponse = (ValueResponse<StreamResponse>)result;
                    responseDetails.Add(new IndexingJobResultItem
                    {
                        JournalId = streamResponse.Value?.JournalId
                    });
                }
            }

            if (responseDetails.Count > 0)
            {
                var indexingJobId = Guid.NewGuid().ToString();
                var apiResult = await _client.PushIndexingJobResult(new IndexingJobResultModel
                {
                    Id = indexingJobId,
                    Details = responseDetails
                });

                if (apiResult != null && apiResult.Result == Base.Api.Responses.Result.Ok)
                {
                    return indexingJobId;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the responses for one batch: Ok responses from the indexer and a Failed response
        /// for each error. Exceptions do not escape; an unexpected one adds a Failed response to
        /// whatever was already collected.
        /// </summary>
        private async Task<IEnumerable<Base.Api.Responses.Response>> BuildIndexBatch(ConcurrentDictionary<string, bool> indexedContent,
                                                                    SiteDefinition siteDefinition,
                                                                    IndexTarget target,
                                                                    CultureInfo culture,
                                                                    IEnumerable<ContentReference> batch)
        {
            var responseList = new List<Base.Api.Responses.Response>();

            try
            {
                var filteredBatch = new List<ContentReference>();
                foreach (var contentReference in batch)
                {
                    // Only a target without a site filters per item, dropping content whose
                    // resolved site differs from the site being indexed; content that resolves to
                    // no site is kept.
                    if (target.SiteDefinition == null)
                    {
                        var siteFromContent = _siteDefinitionResolver.GetByContent(contentReference, false, false);
                        if (siteFromContent != null && siteFromContent.Id != siteDefinition.Id)
                            continue;
                    }

                    filteredBatch.Add(contentReference);
                }


                IList<IContent> contents;
                try
                {
                    // Items are loaded in the batch's culture and deleted items are dropped; a
                    // load failure fails the whole batch with a single response.
                    contents = new List<IContent>(_contentLoader.GetItems(filteredBatch, new LanguageSelector(culture.Name)))
                                                            .Where(o => !o.IsDeleted).ToList();
                }
                catch (Exception exc)
                {
                    var error = $"An exception occurred while loading content item(s): {exc.Message}.";
                    _logger.Error(error, exc);
                    _loggingSender.Send(LoggingType.Error, error ?? "", exc.StackTrace, LoggingLevel.Critical);

                    responseList.Add(new Base.Api.Responses.Response
                    {
                        Result = Base.Api.Responses.Result.Failed,
                        Error = new ResponseError()
                        {
                            Message = error
                        }
                    });

                    return responseList;
                }

                var indexableContents = new List<IContent>();

                foreach (var content in contents)
                {
                    try
                    {
                        // TryAdd makes the shared dictionary the single claim on an index id, so
                        // within one Index run concurrent batches or overlapping targets send each
                        // language version once. An error on one item records a Failed response
                        // and moves on to the next item.
                        if (ShouldIndex(content) && indexedContent.TryAdd(GetIndexId(content), true))
                        {
                            indexableContents.Add(content);
                        }
                    }
                    catch (Exception ex)
                    {
                        var error = string.Format("An exception occurred while filtering content: {0}. {1}.", content.ContentLink, ex.Message);
                        _logger.Error(error, ex);
                        
                        _loggingSender.Send(LoggingType.Error, error ?? "", ex.StackTrace, LoggingLevel.Critical);

                        responseList.Add(new Base.Api.Responses.Response
                        {
                            Result = Base.Api.Responses.Result.Failed,
                            Error = new ResponseError()
                            {
                                Message = error
                            }
                        });
                    }
                }

                if (indexableContents.Any())
                {
                    var errorMessageFormat = "An error while sync content. Status: {0}, message: {1}.";
                    // Indexable items go out in chunks of 100; a null result, or one that is
                    // neither Ok nor Failed, adds nothing.
                    foreach (var chunk in Batch(indexableContents, ContentBatchSize))
                    {
                        var indexResult = await _contentIndexer.IndexAsync(chunk);
                        if (indexResult != null)
                        {
                            if (indexResult.Result == Base.Api.Responses.Result.Failed)
                            {
                                // Null error fields format as empty text, so the message still
                                // builds.
                                var errorMessage = string.Format(errorMessageFormat, indexResult.Error?.Status, indexResult.Error?.Message);
                                responseList.Add(new Base.Api.Responses.Response
                                {
                                    Result = Base.Api.Responses.Result.Failed,
                                    Error = new ResponseError()
                                    {
                                        Message = errorMessage
                                    }
                                });
                                _logger.Error(errorMessage);
                            }
                            else if (indexResult.Result == Base.Api.Responses.Result.Ok)
                            {
                                // The indexer's own Ok response is kept so SendIndexingJobResult
                                // can read its journal id.
                                responseList.Add(indexResult);
                            }
                        }
                    }
                }

                return responseList;
            }
            catch (Exception something)
            {
                var error = $"An exception occurred while indexing content: {something.Message}.";
                _logger.Error(error, something);
                _loggingSender.Send(LoggingType.Error, error ?? "", something.StackTrace, LoggingLevel.Critical);

                responseList.Add(new Base.Api.Responses.Response
                {
                    Result = Base.Api.Responses.Result.Failed,
                    Error = new ResponseError()
                    {
                        Message = error
                    }
                });

                return responseList;
            }
        }

        /// <summary>
        /// Lazily yields each master-language child of the starting point that is not in the ignore
        /// list, followed by all of that child's descendants. The ignore check applies only to
        /// direct children, so it removes whole subtrees rooted at ignored children.
        /// </summary>
        private IEnumerable<ContentReference> GetDescendents(ContentReference startingPoint, HashSet<ContentReference> ignoreList)
        {
            var children = _contentLoader.GetChildren<IContent>(startingPoint, LanguageSelector.MasterLanguage()).Select(c => c.ContentLink);
            foreach (var child in children)
            {
                if (!ignoreList.Contains(child))
                {
                    yield return child;

                    foreach (var descendent in _contentLoader.GetDescendents(child))
                    {
                        yield return descendent;
                    }
                }
            }
        }

        /// <summary>
        /// No link means no; non-versionable or published content means yes. For any other status
        /// it loads the item by its link without a version, in the same language when localizable,
        /// and skips this version only when that loaded item is published; if it cannot be loaded
        /// or is not published, the version is indexed.
        /// </summary>
        protected bool ShouldIndex(IContent content)
        {
            if (ContentReference.IsNullOrEmpty(content?.ContentLink))
            {
                return false;
            }

            var version = content as IVersionable;
            if (version == null)
            {
                return true;
            }

            if (version.Status == VersionStatus.Published)
            {
                return true;
            }

            IVersionable latestVersion;
            var localizable = content as ILocalizable;
            if (localizable != null)
            {
                var selector = new LanguageSelector(localizable.Language.Name);
                IContent result;
                latestVersion = _contentLoader.TryGet(content.ContentLink.ToReferenceWithoutVersion(), selector, out result) ? result as IVersionable : null;
            }
            else
            {
                IContent result;
                latestVersion = _contentLoader.TryGet(content.ContentLink.ToReferenceWithoutVersion(), out result) ? result as IVersionable : null;

            }

            if (latestVersion == null)
            {
                return true;
            }

            if (latestVersion.Status == VersionStatus.Published)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lazily splits a sequence into groups of the given size, each full group a new array and
        /// the remainder trimmed with Take: 250 items at size 100 give 100, 100 and 50. Size must
        /// be positive; zero fails on the first item.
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
                if (count == size)
                {
                    yield return bucket;

                    bucket = null;
                    count = 0;
                }
            }

            // Return the last bucket with all remaining elements
            if (bucket != null && count > 0)
            {
                yield return bucket.Take(count);
            }
        }
    }
}
