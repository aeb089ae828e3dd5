/*
 * Turns CMS content into JSON documents for a search index client, and removes documents from it
 * by id. The single-item IndexAsync can widen the set with the item's versions and with content
 * that references it, then hands everything to the batch overload. That overload extracts text
 * from media, renames searchable fields with a suffix, groups documents into batches limited by
 * size, and streams each batch or sends its documents one by one. The delete overloads all end in
 * one stream of delete operations, and path models are first expanded into concrete versions. Each
 * path checks SynchronizationEnabled first and returns a 405 failure when it is off.
 */
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Models;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Models.Internal;
using Dalnonix.Query.Base.Api.Responses;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalnonix.ContentGraph.Cms.NetCore.Core;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.Models.Internal;

namespace Dalnonix.ContentGraph.Cms.Core
{
    /// <summary>
    /// Transient lifetime gives each resolution its own instance, so IndexingScope below is never
    /// shared between callers.
    /// </summary>
    [ServiceConfiguration(typeof(IContentIndexer), Lifecycle = ServiceInstanceScope.Transient)]
    public class ContentIndexer : IContentIndexer
    {
        protected static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentIndexer));
        /// <summary>
        /// Appended to the names of searchable fields, so "Title" becomes "Title___searchable".
        /// </summary>
        private const string SearchableSuffix = "___searchable";
        private readonly IClient _client;

        private readonly IContentSerializer _contentSerializer;
        private readonly ILoggingSender _loggingSender;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IContentRepository _contentRepository;
        private readonly IContentVersionRepository _contentVersionRepository;
        private readonly IOptions<QueryOptions> _queryOptions;
        private readonly IContentTypeLoader _contentTypeLoader;
        private readonly IPropertyUtil _propertyUtil;
        /// <summary>
        /// Resolved through service location rather than the constructor; its Context is
        /// null-checked at use because it may be absent outside a synchronization run.
        /// </summary>
        private readonly Injected<Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.IGraphSynchronizationContextAccessor> _synchronizationContextAccessor;
        /// <summary>
        /// Version statuses that are synced when drafts are allowed, and the statuses assumed for
        /// path deletes of content that can no longer be loaded.
        /// </summary>
        private static readonly VersionStatus[] _supportedVersionStatus = new[]
        {
            VersionStatus.AwaitingApproval,
            VersionStatus.Published,
            VersionStatus.CheckedIn,
            VersionStatus.DelayedPublish,
            VersionStatus.Rejected,
        };

        public ContentIndexer(IClient client,
                              IContentSerializer contentSerializer,
                              ILoggingSender loggingSender,
                              IContentTypeRepository contentTypeRepository,
                              IContentRepository contentRepository,
                              IContentTypeLoader contentTypeLoader,
                              IContentVersionRepository contentVersionRepository,
                              IPropertyUtil propertyUtil,
                              IOptions<QueryOptions> queryOptions)
        {
            _queryOptions = queryOptions;
            _client = client;
            _loggingSender = loggingSender;
            _contentSerializer = contentSerializer;
            _contentTypeRepository = contentTypeRepository;
            _contentRepository = contentRepository;
            _contentTypeLoader = contentTypeLoader;
            _contentVersionRepository = contentVersionRepository;
            _propertyUtil = propertyUtil;
        }

        /// <summary>
        /// Returns the first failed response if there is one, otherwise the first response. The
        /// content goes into the list even when null, because the batch overload skips nulls and
        /// then reports success for an empty set.
        /// </summary>
        public async Task<Response> IndexAsync(IContent content, bool throughEventHub = true, bool syncVersionLanguage = false)
        {
            var contents = new List<IContent>
            {
                content
            };

            if (content != null)
            {
                // Adds the item's versions. With AllowSyncDraftContent this means every version
                // with a supported status, otherwise only the content re-read by its link.
                if (syncVersionLanguage)
                {
                    var contentVersions = GetContentVersions(content.ContentLink);
                    contents.AddRange(contentVersions);
                }

                if (_queryOptions.Value.SyncReferencingContents)
                {
                    // Follows references up to three levels deep and adds the versions of each
                    // owning content, so pages that embed this item are re-indexed with it.
                    var referencingContents = GetContentReferences(content.ContentLink, 3)
                              .Distinct()
                              .SelectMany(GetContentVersions);
                    contents.AddRange(referencingContents);
                }
            }

            // Distinct drops repeated entries, for example the content itself returned again among
            // its versions, before they are serialized.
            var responses = await IndexAsync(contents.Distinct(), throughEventHub);

            var unsuccessfulResponse = responses.FirstOrDefault(x => x.Result == Result.Fail);
            if (unsuccessfulResponse != null)
            {
                return unsuccessfulResponse;
            }

            // Never null here, because every path of the batch overload returns at least one
            // response.
            return responses.FirstOrDefault();
        }

        public async Task<IEnumerable<Response>> IndexAsync(IEnumerable<IContent> contents, bool throughEventHub = true)
        {
            if (!_queryOptions.Value.SynchronizationEnabled)
            {
                var synchronizationDisabledResponse = await CreateSynchronizationDisabledResponse();
                return new[] { synchronizationDisabledResponse };
            }
            // Used only in log and error messages; a null entry shows as Guid.Empty.
            var contentGuids = string.Join(",", contents.Select(t => t?.ContentGuid ?? Guid.Empty));
            _logger.Information("Indexing content: " + contentGuids);
            try
            {
                var operationsList = new List<List<StreamIndexOperation<string>>>();
                var currentTotalOperationBytes = (decimal)0;
                foreach (var content in contents)
                {

                    if (content == null)
                    {
                        continue;
                    }
                    // For media, restContent becomes a clone that carries extracted text. The
                    // language routing is read from the original first.
                    var restContent = content;
                    var languageRouting = restContent.LanguageBranch();
                    if (content is IContentMedia)
                    {
                        restContent = await ExtractMediaData(content);
                        // A null means the extraction threw. Only this media item is skipped; the
                        // rest of the batch still goes out.
                        if (restContent == null)
                        {
                            continue;
                        }
                    }

                    var doc = _contentSerializer.CreateJsonContent(restContent, contentApiModel =>
                        {
                            // The type is loaded from the original content's type ID, and the
                            // callback reshapes the API model into a dictionary with suffixed
                            // keys.
                            var contentType = _contentTypeRepository.Load(content.ContentTypeID);
                            return AddSearchableSuffix(contentType, contentApiModel);
                        });
                    if (!string.IsNullOrEmpty(doc))
                    {
                        var operation = new StreamIndexOperation<string>
                        {
                            Document = doc,
                            Id = GetId(restContent),
                            LanguageRouting = languageRouting
                        };
                        // Size is counted as UTF-16 bytes. A document joins the current batch only
                        // while the running total stays strictly below the limit; otherwise it
                        // opens a new batch. With a limit of 1000, documents of 600, 300 and 200
                        // bytes give batches [600, 300] and [200]. A document over the limit still
                        // gets a batch of its own.
                        var documentSizeBytes = (decimal)Encoding.Unicode.GetByteCount(doc);
                        if (currentTotalOperationBytes + documentSizeBytes < _queryOptions.Value.MaxBulkDocumentSizeBytes && operationsList.Any())
                        {
                            currentTotalOperationBytes += documentSizeBytes;
                        }
                        else
                        {
                            operationsList.Add(new List<StreamIndexOperation<string>>());
                            currentTotalOperationBytes = documentSizeBytes;
                        }
                        operationsList.Last().Add(operation);
                    }
                }

                // Nothing was serialized, for example when every entry was null or produced an
                // empty document, so success is reported.
                if (operationsList.Sum(x => x.Count) == 0)
                {
                    var emptyResponse = await Task.FromResult(new Response { Result = Result.Success });
                    return new[] { emptyResponse };
                }

                var responses = new List<Response>();
                foreach (var operations in operationsList.Where(operations => operations.Any()))
                {
                    if (throughEventHub)
                    {
                        // Streaming sends the whole batch in one call and adds one response per
                        // batch.
                        var response = await _client.StreamAsync(operations);
                        if (response.Result == Result.Success)
                        {
                            _logger.Information("Index content: " + contentGuids + ". JournalId: " + response.Value.JournalId);
                        }
                        else
                        {
                            _loggingSender.Send(LoggingType.Sync, BuildIndexFailedMessage(contentGuids, response.Error?.Message));
                        }
                        responses.Add(response);
                    }
                    else
                    {
                        // Sends every document of the batch at the same time, waits on Result for
                        // all of them, and keeps only the failures.
                        var results = Task.WhenAll(operations.Select(o => _client.SendDocAsync(new SendDocOptions { Id = o.Id, LanguageRouting = o.LanguageRouting, DocContent = o.Document })).ToArray()).Result.Where(m => m.Result != Result.Success);
                        if (!results.Any())
                        {

                            _logger.Information("Index content: " + contentGuids + " success!");
                            responses.Add(new Response { Result = Result.Success });
                        }
                        else
                        {
                            // One failed response stands for the whole batch, and it joins the
                            // error message of each failed document.
                            var responseMessage = BuildIndexFailedMessage(contentGuids, string.Join(",", results.Select(m => m.Error?.Message ?? "")));
                            _loggingSender.Send(LoggingType.Sync, responseMessage);
                            responses.Add(new Response { Result = Result.Fail, Error = new ResponseError { Message = responseMessage } });

                        }
                    }
                }

                return responses;
            }
            catch (Exception ex)
            {
                // Any exception in the loop, including one from a later batch, replaces all
                // collected responses with this single failure.
                var exceptionMessage = BuildIndexFailedMessage(contentGuids, ex.Message);
                _logger.Error(exceptionMessage);
                _loggingSender.Send(LoggingType.Sync, exceptionMessage ?? "", ex.StackTrace);
                return new[] { new Response { Result = Result.Fail, Error = new ResponseError { Message = exceptionMessage } } };
            }
        }

        private static string BuildIndexFailedMessage(string contentGuids, string message) => $"Indexing failed for content: {contentGuids}. Exception: {message}";

        /// <summary>
        /// Adds searchable suffix to content properties and the base fields of <see cref="ContentApiModel"/>.
        /// </summary>
        private Dictionary<string, object> AddSearchableSuffix(ContentType contentType, ContentApiModel contentApiModel)
        {
            // Base fields go in first, and property entries then overwrite any base field that has
            // the same key.
            var addSearchableSuffixToBaseFields = AddSearchableSuffixToBaseFields(contentApiModel);
            var properties = AddSearchableSuffixToProperties(contentType, contentApiModel.Properties);
            foreach (var item in properties)
            {
                if (addSearchableSuffixToBaseFields.ContainsKey(item.Key))
                {
                    addSearchableSuffixToBaseFields[item.Key] = item.Value;
                }
                else
                {
                    addSearchableSuffixToBaseFields.Add(item.Key, item.Value);
                }
            }

            return addSearchableSuffixToBaseFields;
        }

        /// <summary>
        /// Copies the model's properties, passing "Properties" as the list argument because
        /// AddSearchableSuffix merges those separately. Names listed in SearchableBaseFields get
        /// the suffix.
        /// </summary>
        private Dictionary<string, object> AddSearchableSuffixToBaseFields(ContentApiModel content)
        {
            var properties = new Dictionary<string, object>();
            // A null model yields an empty dictionary, so the merge still works.
            if (content is null)
            {
                return properties;
            }
            content.GetType().ForEachProperty(property =>
            {
                var propertyValue = property.GetValue(content);
                if (ContentTypeSerializer.SearchableBaseFields.Contains(property.Name))
                {
                    properties.Add(property.Name + SearchableSuffix, propertyValue);
                }
                else
                {
                    properties.Add(property.Name, propertyValue);
                }
            }, new[] { "Properties" });
            return properties;
        }

        /// <summary>
        /// Keys of searchable properties get the suffix, and each value is reworked recursively
        /// with that property's searchable flag.
        /// </summary>
        private IDictionary<string, object> AddSearchableSuffixToProperties(ContentType contentType, IDictionary<string, object> properties)
        {
            var newProperties = new Dictionary<string, object>();
            // Without a content type the input dictionary itself is returned, with no suffixes and
            // no recursion.
            if (contentType == null)
            {
                return properties;
            }

            foreach (var property in properties)
            {
                var passed = _propertyUtil.IsSearchable(contentType, property.Key);
                var propertyKey = passed ? property.Key + SearchableSuffix : property.Key;
                var value = CreateSearchableDictionary(passed, property.Value);
                newProperties.Add(propertyKey, value);
            }

            return newProperties;
        }

        /// <summary>
        /// Walks a property value and rebuilds nested objects as dictionaries, so their members can
        /// carry the suffix too.
        /// </summary>
        private object CreateSearchableDictionary(bool searchable, object? value)
        {
            if (value == null)
            {
                return null;
            }

            var type = value.GetType();

            // Types that IsSpecialType rejects, plus plain object and object[], pass through
            // unchanged.
            if (!type.IsSpecialType() || type == typeof(object) || type == typeof(object[]))
            {
                return value;
            }

            if (value is IDictionary<string, object> dictionary)
            {
                // Dictionaries keep their keys, and only their values are reworked.
                return dictionary.ToDictionary(item => item.Key, item => CreateSearchableDictionary(searchable, item.Value));
            }

            // Any other generic type is enumerated, and each element is reworked into a new
            // List<object>.
            if (type.IsGenericType)
            {
                var list = new List<object>();
                foreach (var item in (IEnumerable)value)
                {
                    list.Add(CreateSearchableDictionary(searchable, item));
                }
                return list;
            }

            if (value is ContentApiModel model)
            {
                // A nested content model is matched to a type by the last name in its ContentType
                // list. If no type matches, its properties keep their plain names.
                var validContentType = _contentTypeLoader.GetContentTypes()
                    .FirstOrDefault(m => m.Name == model.ContentType.Last());
                return AddSearchableSuffix(validContentType, model);
            }

            var properties = new Dictionary<string, object>();

            type.ForEachProperty(property =>
            {
                var propertyValue = property.GetValue(value);
                // Skips null members and members that return the object itself, so a direct
                // self-reference does not recurse forever.
                if (propertyValue == null || propertyValue == value)
                {
                    return;
                }

                var propertyItem = CreatePropertyKeyPair(searchable, property.Name, propertyValue);
                properties.Add(propertyItem.Key, propertyItem.Value);
            });
            return properties;
        }

        /// <summary>
        /// Decides a member's key. When searchable, strings and generics whose first type argument
        /// is string get the suffix, and so do types that IsSpecialType accepts, whose values are
        /// also reworked. Other values keep the plain name. For example, a string "Name" becomes
        /// "Name___searchable" while an int "Count" stays "Count".
        /// </summary>
        private KeyValuePair<string, object> CreatePropertyKeyPair(bool searchable, string propertyName, object propertyValue)
        {
            var type = propertyValue?.GetType();
            var searchableSuffix = searchable ? SearchableSuffix : "";

            // Type is null only for a null value; the one caller here filters nulls out
            // beforehand.
            if (type == null)
            {
                return new KeyValuePair<string, object>(propertyName + searchableSuffix, CreateSearchableDictionary(searchable, propertyValue));
            }

            if (!type.IsSpecialType())
            {
                if (propertyValue is string || (type.IsGenericType && type.GetGenericArguments()[0] == typeof(string)))
                {
                    return new KeyValuePair<string, object>(propertyName + searchableSuffix, propertyValue);
                }
                else
                {
                    return new KeyValuePair<string, object>(propertyName, propertyValue);
                }
            }

            return new KeyValuePair<string, object>(propertyName + searchableSuffix, CreateSearchableDictionary(searchable, propertyValue));
        }

        public async Task<Response> DeleteAsync(DeleteItemModel deleteItems)
        {
            return await DeleteAsync(new[] { deleteItems });
        }

        public async Task<Response> DeleteAsync(IEnumerable<DeleteItemModel> deleteItems)
        {
            if (!_queryOptions.Value.SynchronizationEnabled)
            {
                return await CreateSynchronizationDisabledResponse();
            }
            // The log relies on each item's ToString.
            _logger.Information("Deleting content: " + string.Join(",", deleteItems));
            try
            {
                // An empty language is sent as null routing. All items go out in a single stream
                // call.
                var response = await _client.StreamAsync(deleteItems.Select(t => new StreamDeleteOperation { Id = t.Id, LanguageRouting = !string.IsNullOrEmpty(t.Language) ? t.Language : null }));
                // The journal id is logged only when no error came back.
                if (response.Error is null)
                {
                    _logger.Information("Delete content: " + string.Join(",", deleteItems) + ". JournalId: " + response.Value.JournalId);
                }
                return response;
            }
            catch
            {
                // The exception is swallowed, and the failure carries no error message.
                _logger.Error("Deleting failed for content: " + string.Join(",", deleteItems));
                return new Response { Result = Result.Fail };
            }
        }

        /// <summary>
        /// Holds the scope opened by the reference batch overload. Afterwards it still points at
        /// the disposed scope.
        /// </summary>
        public ContentIndexingScope IndexingScope { get; private set; }

        public async Task<Response> IndexAsync(ContentReference contentReference, bool throughEventHub = true, CancellationToken cancellationToken = default)
        {
            // A reference that cannot be loaded becomes null, which ends as an empty batch and a
            // success response.
            return await IndexAsync(_contentRepository.TryGet(contentReference, out IContent content) ? content : null, throughEventHub);
        }

        public async Task<IEnumerable<Response>> IndexAsync(IEnumerable<ContentReference> contentReferences, bool throughEventHub = true, CancellationToken cancellationToken = default)
        {
            using (IndexingScope = new ContentIndexingScope(true))
            {
                // References that cannot be loaded are dropped silently before indexing.
                var contents = contentReferences.Select(r => _contentRepository.TryGet(r, out IContent content) ? content : null).Where(c => c != null).ToList();
                // A synchronization job's statistics list every item the run sends.
                contents.ForEach(content => _synchronizationContextAccessor.Service.Context?.Stats(content.ContentLink));
                return await IndexAsync(contents, throughEventHub);
            }
        }

        public Task<Response> DeleteAsync(IEnumerable<DeleteItemModel> deleteItems, CancellationToken cancellationToken = default) => DeleteAsync(deleteItems);

        public Task<Response> DeleteAsync(DeleteByPathModel deleteItem) => DeleteAsync(new[] { deleteItem });

        /// <summary>
        /// Deletes every document that a path model selects: the stored versions of the content
        /// with that GUID and work id or language, or, for content no longer stored, the ids its
        /// supported statuses would have.
        /// </summary>
        public Task<Response> DeleteAsync(IEnumerable<DeleteByPathModel> deleteItems, CancellationToken cancellationToken = default)
        {
            return DeleteAsync(deleteItems.SelectMany(item =>
            {
                // Stored content supplies real work ids, languages and statuses. Missing content
                // gets one entry for each supported status, with work id 0 unless one is given.
                var versions = _contentRepository.TryGet(item.ContentGuid, out IContent content)
                    ? _contentVersionRepository.List(content.ContentLink).Select(v => (v.ContentLink.WorkID, v.LanguageBranch, v.Status))
                    : _supportedVersionStatus.Select(s => (item.WorkId ?? 0, item.Language ?? CultureInfo.InvariantCulture.ToString(), s));
                // With a WorkId, only that version matches. Otherwise a given language must match,
                // and a null language keeps every version. For example, missing content with
                // Language "en" and no WorkId yields five entries, one per supported status.
                return versions
                    .Where(v => item.WorkId.HasValue ? v.Item1 == item.WorkId : item.Language == null || v.Item2 == item.Language)
                    .Select(v => new DeleteItemModel(item.ContentGuid, v.Item1, v.Item2, v.Item3, item.HardDeleted));
            }).ToList());
        }

        [Obsolete("BufferedIndexAsync is deprecated and will be removed in future versions. Please use IndexAsync instead.")]
        public Task BufferedIndexAsync(ContentReference contentReference, CancellationToken cancellationToken = default) => IndexAsync(contentReference, true, cancellationToken);

        [Obsolete("BufferedIndexAsync is deprecated and will be removed in future versions. Please use IndexAsync instead.")]
        public Task BufferedIndexAsync(IEnumerable<ContentReference> contentReferences, CancellationToken cancellationToken = default) => IndexAsync(contentReferences, true, cancellationToken);

        private Task<Response> CreateSynchronizationDisabledResponse()
        {
            // The 405 status marks the refusal as configuration rather than a transport failure.
            return Task.FromResult(new Response
            {
                Result = Result.Fail,
                Error = new ResponseError
                {
                    Message = "Synchronization is disabled",
                    Status = 405
                }
            });
        }

        public static string? GetId(IContent content)
        {
            // We want ID's to work even if content has no languagebranch (eg. media)
            var language = content.LanguageBranch() ?? CultureInfo.InvariantCulture.ToString();
            // Content that is not versionable counts as NotCreated, so this overload always passes
            // a status.
            var status = (content as IVersionable)?.Status ?? VersionStatus.NotCreated;
            return GetId(content.ContentGuid, content.ContentLink?.WorkID, language, status);
        }
        /// <summary>
        /// With no status the id is the GUID alone. A non-zero work id on a version that is not
        /// published gives GUID_work_language_status; otherwise GUID_language_status. With work id
        /// 12 and "en", CheckedIn gives G_12_en_CheckedIn, while Published gives G_en_Published
        /// whatever the work id.
        /// </summary>
        public static string? GetId(Guid contentGuid, int? workId, string language, VersionStatus? status)
        {
            if (!status.HasValue) return $"{contentGuid}";

            if (workId.HasValue && workId != 0 && status != VersionStatus.Published) return $"{contentGuid}_{workId}_{language}_{status}";
            return $"{contentGuid}_{language}_{status}";
        }

        private async Task<IContent> ExtractMediaData(IContent content)
        {
            try
            {
                _logger.Information($"Extract content: {content.ContentGuid}");

                var mediaContent = (IContentMedia)content;
                var contentClone = content;
                // Read-only instances are cloned before the "Content" property is set. Writable
                // instances are changed in place.
                if (content is IReadOnly readOnlyContent)
                {
                    contentClone = (IContent)readOnlyContent.CreateWritableClone();
                }

                // Media without binary data is indexed without extracted text.
                if (mediaContent.BinaryData is null)
                {
                    return contentClone;
                }
                using var binaryStream = mediaContent.BinaryData.OpenRead();
                // The stream stays open until the extraction call completes, and using disposes it
                // afterwards.
                var extractResult = await _client.ExtractAsync(binaryStream);
                if (extractResult.Result == Result.Fail)
                {
                    if (!string.IsNullOrEmpty(extractResult.Error?.Message))
                    {
                        var logMessage = $"Extracting failed for content: {mediaContent.ContentGuid}. Response message: {extractResult.Error?.Message}";
                        _loggingSender.Send(LoggingType.MediaExtract, logMessage);
                        return contentClone;
                    }
                }
                // The extracted text is stored in a "Content" property, which the serializer then
                // includes in the document.
                contentClone.Property.Set("Content", new PropertyLongString(extractResult.Value?.Content));
                return contentClone;
            }
            catch (Exception ex)
            {
                _logger.Error($"An exception occurred while extract content: {content.ContentGuid}. {ex.Message}");
                // Null tells IndexAsync to skip this media item.
                return null;
            }
        }

        /// <summary>
        /// Collects descendants to a depth of maxLevels: 1 gives children, 2 adds grandchildren,
        /// and so on. Null links and leaves give an empty list.
        /// </summary>
        private IEnumerable<IContent> GetChildContents(ContentReference contentLink, int maxLevels)
        {
            var references = new List<IContent>();
            if (contentLink == null)
            {
                return references;
            }

            var children = _contentRepository.GetChildren<IContent>(contentLink);
            if (children == null || !children.Any())
            {
                return references;
            }

            if (--maxLevels > 0)
            {
                return children.Concat(children.SelectMany(item => GetChildContents(item.ContentLink, maxLevels)));
            }

            return children;
        }

        /// <summary>
        /// Gathers references to the content, then references to each owner, down to maxLevels.
        /// With 3 that is referrers, their referrers, and theirs. Deleted referrers are included,
        /// and repeats are possible.
        /// </summary>
        private IEnumerable<ReferenceInformation> GetContentReferences(ContentReference contentReference, int maxLevels)
        {
            var references = new List<ReferenceInformation>();
            if (contentReference == null)
            {
                return references;
            }

            var contentReferences = _contentRepository.GetReferencesToContent(contentReference, excludeDeleted: false);
            if (contentReferences != null && contentReferences.Any())
            {
                references.AddRange(contentReferences);
                if (--maxLevels > 0)
                {
                    references.AddRange(contentReferences.SelectMany(item => GetContentReferences(item.OwnerID, maxLevels)));
                }
            }

            return references;
        }

        /// <summary>
        /// Adapter so SelectMany can take reference records directly.
        /// </summary>
        private IEnumerable<IContent> GetContentVersions(ReferenceInformation referenceInformation)
        {
            return GetContentVersions(referenceInformation.OwnerID);
        }

        private IEnumerable<IContent> GetContentVersions(ContentReference contentLink)
        {
            try
            {
                if (_queryOptions.Value.AllowSyncDraftContent)
                {
                    // ToList loads every version inside the try, so a load that fails is caught
                    // here rather than wherever the sequence is later enumerated.
                    return _contentVersionRepository
                        .List(contentLink)
                        .Where(v => v != null && !ContentReference.IsNullOrEmpty(v.ContentLink) && _supportedVersionStatus.Contains(v.Status))
                        .Select(v => _contentRepository.Get<IContent>(v.ContentLink))
                        .ToList();
                }
                else if (!ContentReference.IsNullOrEmpty(contentLink))
                {
                    // With drafts off, only the content loaded by the link itself is returned.
                    return new List<IContent> { _contentRepository.Get<IContent>(contentLink) };
                }
                else
                {
                    return new List<IContent>();
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported, and this content contributes no items
                // instead of aborting the indexing call.
                var exceptionMessage = $"Get content references for content: {contentLink.ID}. Exception: {ex.Message}";
                _logger.Error(exceptionMessage);
                _loggingSender.Send(LoggingType.Sync, exceptionMessage ?? "", ex.StackTrace);
                return new List<IContent>();
            }
        }
    }
}
