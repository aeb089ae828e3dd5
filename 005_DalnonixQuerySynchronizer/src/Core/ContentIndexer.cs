/*
 * Turns CMS content into JSON documents and sends index or delete operations to the search client
 * in one stream call per batch. Both paths first check the SynchronizationEnabled option. When
 * indexing, media items first have their text extracted through the same client. Each item is then
 * serialized with a callback that adds the names of users and roles with read access and renames
 * searchable fields with a "___searchable" suffix. That suffixing walks nested values recursively,
 * sharing a list of visited objects. Document ids combine guid, language and version status, so
 * each language and status of an item is its own document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.ContentApi.Cms;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Newtonsoft.Json;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;
using Dalnonix.Query.Synchronizer.Configuration;
using Dalnonix.Query.Synchronizer.Models;
using Microsoft.Extensions.Options;

namespace Dalnonix.Query.Synchronizer.Core
{
    /// <summary>
    /// Transient lifecycle means each resolution builds a new instance, so the _contentTypes cache
    /// lasts only as long as that instance.
    /// </summary>
    [ServiceConfiguration(typeof(IContentIndexer), Lifecycle = ServiceInstanceScope.Transient)]
    public class ContentIndexer : IContentIndexer
    {
        protected static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentIndexer));
        private readonly IClient _client;
        private readonly ContentSerializer _contentSerializer;
        private readonly LoggingSender _loggingSender;
        private readonly IContentSecurityRepository _contentSecurityRepository;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IContentRepository _contentRepository;
        private readonly IOptions<QueryOptions> _queryOptions;
        /// <summary>
        /// Filled on the first GetContentTypes call and never refreshed for this instance.
        /// </summary>
        private ContentType[] _contentTypes;

        public ContentIndexer(
            IClient client,
            ContentSerializer contentSerializer,
            LoggingSender loggingSender,
            IContentSecurityRepository contentSecurityRepository,
            IContentTypeRepository contentTypeRepository,
            IContentRepository contentRepository, 
            IOptions<QueryOptions> queryOptions)
        {
            _queryOptions = queryOptions;
            _client = client;
            _loggingSender = loggingSender;
            _contentSerializer = contentSerializer;
            _contentSecurityRepository = contentSecurityRepository;
            _contentTypeRepository = contentTypeRepository;
            _contentRepository = contentRepository;
        }

        /// <summary>
        /// The item itself goes first. When it is non-null, every content that references it is
        /// loaded by OwnerID and appended, so referencing pages are re-indexed in the same stream
        /// call.
        /// </summary>
        public async Task<Response> IndexAsync(IContent content)
        {
            var contents = new List<IContent> { content };
            if (content != null)
            {
                var referenceToContents =
                    _contentRepository.GetReferencesToContent(content.ContentLink, false);
                if (referenceToContents != null && referenceToContents.Any())
                {
                    // An owner that references the item more than once is loaded and appended once
                    // per reference.
                    contents.AddRange(referenceToContents.Select(x => _contentRepository.Get<IContent>(x.OwnerID)));
                }
            }
            return await IndexAsync(contents);
        }
        
        public async Task<Response> IndexAsync(IEnumerable<IContent> contents)
        {
            // When synchronization is off, a 405 error response is returned without contacting the
            // client.
            if (!_queryOptions.Value.SynchronizationEnabled)
            {
                return await CreateSynchronizationDisabledResponse();
            }

            // Null items appear as Guid.Empty in the logged id list.
            var guids = string.Join(",", contents.Select(t => t?.ContentGuid ?? Guid.Empty));
            _logger.Information("Indexing content: " + guids);
            try
            {
                var indexOperations = new List<StreamIndexOperation<string>>();

                foreach (var content in contents)
                {
                    var contentToIndex = content;
                    // Starts from the item's language branch. Only media with no branch falls back
                    // to the language detected during extraction.
                    string detectedLanguage = content.LanguageBranch();

                    if (content is IContentMedia)
                    {
                        // A null result means extraction failed and was already logged. Only this
                        // item is skipped, and the rest of the batch is still indexed.
                        contentToIndex = await ExtractMediaData(content);
                        if (contentToIndex == null)
                        {
                            continue;
                        }

                        if (string.IsNullOrEmpty(detectedLanguage))
                        {
                            // A missing or empty detected language becomes string.Empty.
                            detectedLanguage = string.IsNullOrEmpty(contentToIndex.Property.Get("DetectedLanguage")?.Value?.ToString()) ? 
                                string.Empty : contentToIndex.Property.Get("DetectedLanguage")?.Value?.ToString();
                        }
                        // DetectedLanguage is only needed for routing, so it is removed before
                        // serialization. The extracted "Content" text stays in the document.
                        contentToIndex.Property.Remove("DetectedLanguage");
                    }

                    // The callback reads the original content, not the writable clone, for its
                    // security descriptor and content type. Its returned dictionary replaces the
                    // plain API model.
                    string jsonContent = _contentSerializer.CreateJsonContent(contentToIndex, apiModel =>
                    {
                        // Access rights must be added before suffixing so the two read-access
                        // lists go through the same property pass as other properties.
                        AddAccessRights(content, apiModel);
                        var contentType = _contentTypeRepository.Load(content.ContentTypeID);

                        return AddSearchableSuffix(contentType, apiModel); 
                    }, true);

                    // An item that serializes to empty JSON gets no operation.
                    if (!string.IsNullOrEmpty(jsonContent))
                    {
                        // The id comes from contentToIndex. It is the same as the original's
                        // because a writable clone keeps guid, language and status.
                        var indexOperation = new StreamIndexOperation<string>
                        {
                            Document = jsonContent,
                            Id = GetId(contentToIndex),
                            LanguageRouting = detectedLanguage
                        };

                        indexOperations.Add(indexOperation);
                        detectedLanguage = null;
                    }
                }

                // If every item was skipped, for example because each media extraction failed, Ok
                // is returned without calling the client.
                if (!indexOperations.Any())
                {
                    return await Task.FromResult(new Response {Result = Result.Ok});
                }

                // All operations go out in one stream call.
                var response = await _client.StreamAsync(indexOperations);

                // A non-Ok result is reported through the logging sender but still returned to the
                // caller unchanged.
                if (response.Result == Result.Ok)
                {
                    _logger.Information("Index content: " + guids + ". JournalId: " + response.Value.JournalId);
                }
                else
                {
                    var exceptionMessage = "Indexing failed for content: " + guids +
                                           ". Message: " + response.Error?.Message;
                    _loggingSender.Send(LoggingType.Error, exceptionMessage, "");
                }

                return response;
            }
            catch (Exception ex)
            {
                // Any exception is turned into an Error response carrying the message, and the
                // stack trace is sent to the logging sender.
                var exceptionMessage = "Indexing failed for content: " + guids + ". Exception: " +
                                       ex.Message;
                _logger.Error(exceptionMessage);
                _loggingSender.Send(LoggingType.Exception, exceptionMessage ?? "", ex.StackTrace);
                return new Response { Result = Result.Error, Error = new ResponseError { Message = exceptionMessage } };
            }
        }

        /// <summary>
        /// Merges base fields and properties into one flat dictionary. Base fields win on a key
        /// clash, so a property whose final key equals a base field's key is dropped.
        /// </summary>
        private Dictionary<string, object> AddSearchableSuffix(ContentType contentType,
            ContentApiModel contentApiModel)
        {
            var dictionary = AddSearchableSuffixToBaseFields(contentApiModel);
            var properties = AddSearchableSuffixToProperties(contentType, contentApiModel.Properties);

            foreach (var keyValuePair in properties)
            {
                if (!dictionary.ContainsKey(keyValuePair.Key))
                {
                    dictionary.Add(keyValuePair.Key, keyValuePair.Value);
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Add "searchable" to all searchable fields. Ex ChangedBy___searchable is like _all in ES but for
        /// a single field instead 
        /// </summary>
        private Dictionary<string, object> AddSearchableSuffixToBaseFields(ContentApiModel content)
        {
            var dictionary = new Dictionary<string, object>();
            // A null model yields an empty dictionary.
            if (content == null)
            {
                return dictionary;
            }

            // "Properties" is excluded because AddSearchableSuffixToProperties handles it. Base
            // field values are copied as they are, without the recursive walk.
            content.GetType().ForEachProperty(property =>
            {
                var value = property.GetValue(content);
                if (ContentTypeSerializer.SearchableBaseFields.Contains(property.Name))
                {
                    dictionary.Add(property.Name + "___searchable", value);
                }
                else
                {
                    dictionary.Add(property.Name, value);
                }
            }, new[] { "Properties" });

            return dictionary;
        }

        /// <summary>
        /// Add "searchable" suffix to all properties(and Content) that are set to be searchable. Ex Heading___searchable is like _all in ES but for
        /// a single field instead.
        /// </summary>
        /// <param name="contentType">The content type.</param>
        /// <param name="properties">The properties.</param>
        private IDictionary<string, object> AddSearchableSuffixToProperties(ContentType contentType, IDictionary<string, object> properties)
        {
            var dictionary = new Dictionary<string, object>();
            // With no content type, the properties are returned untouched, with no suffix and no
            // walk. This happens for nested models whose type GetContentTypes does not list.
            if (contentType == null)
            {
                return properties;
            }

            foreach (var property in properties)
            {
                // A property is searchable when its matching definition is marked Searchable. The
                // key "Content" always counts, which covers the text that ExtractMediaData stores.
                var isSearchable = (contentType.PropertyDefinitions.SingleOrDefault(x => x.Name == property.Key)?.Searchable ?? false) || property.Key.Equals("Content");
                var key = isSearchable ? property.Key + "___searchable" : property.Key;
                object value;
                // Each top-level property gets a fresh visited list. An object shared by two
                // properties is therefore emitted under both, while a repeat inside one property's
                // value becomes null.
                value = CreateSearchableDictionary(isSearchable, property.Value, new List<object>());
                dictionary.Add(key, value);
            }

            return dictionary;
        }

        private void AddAccessRights(IContent content, ContentApiModel contentApiModel)
        {
            // Falls back to the parent's descriptor only when the item has none and its base type
            // is listed in ParentAccessRightContentBaseTypes.
            var contentSecurityDescriptor = _contentSecurityRepository.Get(content.ContentLink);
            if (contentSecurityDescriptor == null)
            {
                var contentType = _contentTypeRepository.Load(content.ContentTypeID);
                if (_contentSerializer.ParentAccessRightContentBaseTypes.Any(x => x.Equals(contentType?.Base.ToString())))
                {
                    contentSecurityDescriptor = _contentSecurityRepository.Get(content.ParentLink);
                }
            }

            // A null descriptor gives empty lists, so both keys are always present in Properties.
            var usersWithReadAccess = GetNamesWithReadAccess(contentSecurityDescriptor, SecurityEntityType.User);
            var rolesWithReadAccess = GetNamesWithReadAccess(contentSecurityDescriptor, SecurityEntityType.Role);

            contentApiModel.Properties.Add("UsersWithReadAccess", usersWithReadAccess);
            contentApiModel.Properties.Add("RolesWithReadAccess", rolesWithReadAccess);
        }

        private object CreateSearchableDictionary(bool searchable, object value, List<object> usedValues)
        {
            // usedValues is shared across one walk, so the same object met a second time becomes null.
            // This stops reference cycles and keeps repeated objects from being serialized twice.
            if (value == null || (!(value is string) && !value.GetType().IsValueType && usedValues.Any(x => ReferenceEquals(x, value))))
            {
                return null;
            }
            // Strings and value types are recorded too, but the check above never matches them, so
            // repeated strings and numbers are kept.
            usedValues.Add(value);
            var type = value.GetType();

            // Types that IsSpecialType rejects, plus plain object and object[], are returned
            // unchanged.
            if (!type.IsSpecialType() || type == typeof(object) || type == typeof(object[]))
            {
                return value;
            }

            // Any generic type is enumerated through dynamic. Each item is walked with the same
            // flag and visited list, so a repeated item becomes a null entry in the list.
            if (type.IsGenericType)
            {
                var list = new List<object>();
                foreach (var item in (dynamic)value)
                {
                    list.Add(CreateSearchableDictionary(searchable, item, usedValues));
                }
                return list;
            }

            if (value is ContentApiModel model)
            {
                // A nested content model is matched by the last entry of its ContentType list
                // against the cached supported types. Without a match its base fields are still
                // suffixed, but its properties are not.
                var contentType = GetContentTypes().FirstOrDefault(m => m.Name == model.ContentType.Last());

                return AddSearchableSuffix(contentType, model);
            }
            
            var properties = new Dictionary<string, object>();
            // Other objects become a dictionary of their public properties. Null values and
            // properties that return the object itself are skipped.
            type.ForEachProperty(property =>
            {
                var propertyValue = property.GetValue(value);
                if (propertyValue != null && propertyValue != value)
                {
                    var keyValue = CreatePropertyKeyPair(searchable, property.Name, propertyValue, usedValues);
                    properties.Add(keyValue.Key, keyValue.Value);
                }
            });

            return properties;
        }

        /// <summary>
        /// Chooses the key and value for one property of an object being walked. With searchable
        /// set, special types get the suffix and are walked. Strings, and non-special generics
        /// whose first type argument is string, get the suffix with their raw value. Other
        /// non-special values keep the bare name and raw value. For example, a string Title becomes
        /// Title___searchable.
        /// </summary>
        private KeyValuePair<string, object> CreatePropertyKeyPair(bool searchable, string propertyName, object propertyValue, List<object> usedValues)
        {
            var type = propertyValue?.GetType();
            var suffix = searchable ? "___searchable" : "";
            if (type == null)
            {
                return new KeyValuePair<string, object>(propertyName + suffix, CreateSearchableDictionary(searchable, propertyValue, usedValues));
            }

            if (!type.IsSpecialType())
            {
                if (propertyValue is string || (type.IsGenericType && type.GetGenericArguments()[0] == typeof(string)))
                {
                    return new KeyValuePair<string, object>(propertyName + suffix, propertyValue);
                }

                return new KeyValuePair<string, object>(propertyName, propertyValue);
            }

            return new KeyValuePair<string, object>(propertyName + suffix, CreateSearchableDictionary(searchable, propertyValue, usedValues));
        }

        private IEnumerable<string> GetNamesWithReadAccess(IContentSecurityDescriptor contentSecurityDescriptor, SecurityEntityType securityEntityType)
        {
            // Keeps entries of the requested entity type whose access includes the Read flag. A
            // null descriptor yields an empty list.
            return contentSecurityDescriptor?.Entries.Where(x =>
                x.EntityType == securityEntityType && x.Access.HasFlag(AccessLevel.Read)).Select(x => x.Name) ??
                   new List<string>();
        }

        public async Task<Response> DeleteAsync(DeleteItemModel deleteItems)
        {
            // Wraps the single item so both overloads share one stream call and one error path.
            return await DeleteAsync(new[] {deleteItems});
        }

        public async Task<Response> DeleteAsync(IEnumerable<DeleteItemModel> deleteItems)
        {
            if (!_queryOptions.Value.SynchronizationEnabled)
            {
                return await CreateSynchronizationDisabledResponse();
            }
            _logger.Information("Deleting content: " + string.Join(",", deleteItems));
            try
            {
                // An empty or null language is sent as a null routing value.
                var response = await _client.StreamAsync(deleteItems.Select(t => new StreamDeleteOperation
                {
                    Id = t.Id,
                    LanguageRouting = !string.IsNullOrEmpty(t.Language) ? t.Language : null
                }), default(CancellationToken));

                // Success is judged by a missing Error here, while IndexAsync checks Result.
                if (response.Error == null)
                {
                    _logger.Information("Delete content: " + string.Join(",", deleteItems) + ". JournalId: " + response.Value.JournalId);
                }

                return response;
            }
            catch
            {
                // Exception details are neither logged nor returned; the response carries only
                // Result.Error.
                _logger.Error("Deleting failed for content: " + string.Join(",", deleteItems));
                return new Response {Result = Result.Error };
            }
        }

        private Task<Response> CreateSynchronizationDisabledResponse()
        {
            return Task.FromResult(new Response
            {
                Result = Result.Error,
                Error = new ResponseError
                {
                    Message = "Synchronization is disabled", 
                    Status = 405
                }
            });
        }

        /// <summary>
        /// A null language branch falls back to the invariant culture's name. Content that is not
        /// IVersionable counts as NotCreated.
        /// </summary>
        public static string GetId(IContent content)
        {
            var language = content.LanguageBranch() ?? CultureInfo.InvariantCulture.ToString();

            var status = (content as IVersionable)?.Status ?? VersionStatus.NotCreated;
            return GetId(content.ContentGuid, language, status);
        }

        public static string GetId(Guid contentGuid, string language, VersionStatus status)
        {
            // For example, guid g, language "sv" and status Published give "g_sv_Published". The
            // delete path's model ids have to be built the same way to match.
            return $"{contentGuid}_{language}_{status.ToString()}";
        }

        private async Task<IContent> ExtractMediaData(IContent content)
        {
            try
            {
                _logger.Information($"Extract content: {content.ContentGuid}");
                var mediaContent = (IContentMedia)content;
                // The binary stream stays open through the extract call and is disposed when the
                // method returns.
                using var binaryStream = mediaContent.BinaryData.OpenRead();
                var extractResponse = await _client.ExtractAsync(binaryStream);
                // Only an error with a non-empty message is treated as a failure. Otherwise
                // indexing goes on, and a null Value stores null text and language.
                if (extractResponse.Result == Result.Error && !string.IsNullOrEmpty(extractResponse.Error?.Message))
                {
                    var message = $"Extracting failed for content: {mediaContent.ContentGuid}. Response message: {extractResponse.Error?.Message}";
                    _loggingSender.Send(LoggingType.Error, message, "");
                    return null;
                }

                IContent contentToIndex = content;
                // Read-only instances are cloned writable first, so the properties can be set
                // without changing the read-only instance.
                var readonlyContent = content as IReadOnly;
                if (readonlyContent != null)
                {
                    contentToIndex = (IContent)readonlyContent.CreateWritableClone();
                }

                // The key "Content" is always treated as searchable later, so this text is indexed
                // as Content___searchable.
                contentToIndex.Property.Set("Content", new PropertyLongString(extractResponse.Value?.Text));
                contentToIndex.Property.Set("DetectedLanguage", new PropertyLongString(extractResponse.Value?.Language));
                return contentToIndex;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into null, which makes IndexAsync skip the
                // item.
                _logger.Error($"An exception occurred while extract content: {content.ContentGuid}. {ex.Message}");
                return null;
            }
        }

        private ContentType[] GetContentTypes()
        {
            if (_contentTypes == null)
            {
                // Keeps only available types whose base type is listed in
                // SupportedContentBaseTypes.
                _contentTypes = _contentTypeRepository.List().Where(x =>
                        x.IsAvailable && _contentSerializer.SupportedContentBaseTypes.Contains(x.Base.ToString()))
                    .ToArray();
            }

            return _contentTypes;
        }
    }
}
