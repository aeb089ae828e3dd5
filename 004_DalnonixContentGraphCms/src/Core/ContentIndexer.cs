/*
 * Sends CMS content to a remote search index through IClient and removes it again. The single-item
 * IndexAsync gathers related content: the item's own versions, items that reference it, and its
 * descendants. It removes repeats and passes the set to the batch IndexAsync. The batch method
 * serializes each item to JSON with access rights, parent link, languages and a common-draft flag,
 * and adds a "___searchable" suffix to searchable field names. It then sends the items as one
 * stream or as one request per document. Failures are logged, reported through LoggingSender and
 * returned as error responses rather than thrown.
 */
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web.Routing;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Extension;
using Dalnonix.ContentGraph.Cms.Models;
using Dalnonix.ContentGraph.Core;
using Dalnonix.ContentGraph.Core.Api.Models;
using Dalnonix.ContentGraph.Core.Api.Responses;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dalnonix.ContentGraph.Cms.Core
{
	/// <summary>
	/// Registered as one shared instance, so the fields are set once in the constructor and no
	/// method stores per-call data in them.
	/// </summary>
	[ServiceConfiguration(typeof(IContentIndexer), Lifecycle = ServiceInstanceScope.Singleton)]
	public class ContentIndexer : IContentIndexer
	{
		protected static readonly ILogger _logger;

		private readonly IClient _client;

		private readonly ContentSerializer _contentSerializer;

		private readonly LoggingSender _loggingSender;

		private readonly IContentSecurityRepository _contentSecurityRepository;

		private readonly IContentTypeRepository _contentTypeRepository;

		private readonly ILanguageBranchRepository _languageBranchRepository;

		private readonly IContentRepository _contentRepository;

		private readonly IContentTypeLoader _contentTypeLoader;

		private readonly IContentVersionRepository _contentVersionRepository;

		private readonly IContentModelReferenceConverter _contentReferenceConverter;

		private readonly IUrlResolver _urlResolver;

		private readonly QueryOptions _options;

		/// <summary>
		/// Version statuses indexed when draft syncing is on; GetContentVersions skips versions
		/// with any other status.
		/// </summary>
		private static VersionStatus[] _supportedVersionStatus = { VersionStatus.Published, VersionStatus.CheckedOut, VersionStatus.CheckedIn, VersionStatus.AwaitingApproval, VersionStatus.Rejected, VersionStatus.PreviouslyPublished };

		public ContentIndexer(IClient client, ContentSerializer contentSerializer, LoggingSender loggingSender, IContentSecurityRepository contentSecurityRepository, IContentTypeRepository contentTypeRepository, IContentRepository contentRepository, IContentTypeLoader contentTypeLoader, ILanguageBranchRepository languageBranchRepository, IContentVersionRepository contentVersionRepository, IContentModelReferenceConverter contentReferenceConverter, IUrlResolver urlResolver, QueryOptions options)
		{
			_client = client;
			_loggingSender = loggingSender;
			_contentSerializer = contentSerializer;
			_contentSecurityRepository = contentSecurityRepository;
			_contentTypeRepository = contentTypeRepository;
			_contentRepository = contentRepository;
			_contentTypeLoader = contentTypeLoader;
			_languageBranchRepository = languageBranchRepository;
			_contentVersionRepository = contentVersionRepository;
			_contentReferenceConverter = contentReferenceConverter;
			_urlResolver = urlResolver;
			_options = options;
		}

		/// <summary>
		/// Expands one item into everything whose index entry may depend on it. The expansion is
		/// skipped when the item is null. The result is then indexed as one batch.
		/// </summary>
		public async Task<Response> IndexAsync(IContent content, bool throughEventHub = true, bool syncVersionLanguage = false)
		{
			// The item itself goes in first, before any related content is added.
			List<IContent> contents = new List<IContent>();
			contents.Add(content);
			if (content != null)
			{
				if (syncVersionLanguage)
				{
					// Adds all of the item's versions with a supported status, or only its current
					// one, depending on AllowSyncDraftContent.
					contents.AddRange(GetContentVersions(content.ContentLink));
				}
				// Follows references up to MaxDeepLevels deep, so an item can appear more than
				// once. Distinct removes repeats before the owners' versions are loaded.
				IEnumerable<ReferenceInformation> references = GetContentReferences(content.ContentLink, ContentGraphConverterContext.MaxDeepLevels);
				IEnumerable<ReferenceInformation> distinctReferences = references.Distinct();
				contents.AddRange(distinctReferences.SelectMany(GetContentVersions));
				// Descendants down to the same depth limit as the references.
				contents.AddRange(GetChildContents(content.ContentLink, ContentGraphConverterContext.MaxDeepLevels));
			}
			// Removes repeats across the own-version, reference and child lists, using the items'
			// default equality.
			return await IndexAsync(contents.Distinct(), throughEventHub);
		}

		public async Task<Response> IndexAsync(IEnumerable<IContent> contents, bool throughEventHub = true)
		{
			// Guid list used only in log and error text; a null item shows as Guid.Empty.
			string contentsGuids = string.Join(",", contents.Select((IContent t) => t?.ContentGuid ?? Guid.Empty));
			_logger.Information("Indexing content: " + contentsGuids);
			try
			{
				List<StreamIndexOperation<string>> streams = new List<StreamIndexOperation<string>>();
				foreach (IContent content in contents)
				{
					IContent contentEntry = content;
					// Language routing is read from the original item, before any media
					// replacement.
					string languageRouting = contentEntry.LanguageBranch();
					if (content is IContentMedia)
					{
						// Media is replaced by a writable clone whose "Content" property holds the
						// extracted text. A null result means extraction threw, and the item is
						// left out of the batch.
						contentEntry = Task.Run(() => ExtractMediaData(content)).Result;
						if (contentEntry == null)
						{
							continue;
						}
					}
					// The callback adds fields to the API model and returns the dictionary that
					// becomes the document body. It reads the original item, not the media clone.
					string contentBody = _contentSerializer.CreateJsonContent(contentEntry, delegate(ContentApiModel contentApiModel)
					{
						AddAccessRights(content, contentApiModel);
						SetParentLinkForContentApiModel(content, contentApiModel);
						SetExistLanguagesForContentApiModel(content, contentApiModel);
						ContentType contentType = _contentTypeRepository.Load(content.ContentTypeID);
						ContentVersion contentVersion = _contentVersionRepository.Load(content.ContentLink);
						// IsCommonDraft is null when the version repository has no record for the
						// link.
						contentApiModel.Properties.Add(new KeyValuePair<string, object>("IsCommonDraft", contentVersion?.IsCommonDraft));
						return AddSearchableSuffix(contentType, contentApiModel);
					}, true);
					if (!string.IsNullOrEmpty(contentBody))
					{
						StreamIndexOperation<string> streamIndexOperation = new StreamIndexOperation<string>();
						StreamIndexOperation<string> operation = streamIndexOperation;
						// The id comes from the entry actually serialized, so version and language
						// shape it (see GetId).
						operation.Id = GetId(contentEntry);
						operation.LanguageRouting = languageRouting;
						operation.Document = contentBody;
						streams.Add(operation);
					}
				}
				if (!streams.Any())
				{
					// Nothing to send (for example, every media extraction failed) still counts as
					// success, and the client is not called.
					return await Task.FromResult(new Response
					{
						Result = Result.Success
					});
				}
				if (throughEventHub)
				{
					// One batched stream call. Its response is returned as is, so callers see the
					// journal result or its error.
					ValueResponse<StreamResponse> valueResponse = await _client.StreamAsync(streams);
					if (valueResponse != null && valueResponse.Result == Result.Success)
					{
						_logger.Information("Index content: " + contentsGuids + ". JournalId: " + valueResponse.Value.JournalId);
					}
					else
					{
						_loggingSender.Send(LoggingType.Index, BuildIndexFailedMessage(contentsGuids, valueResponse.Error?.Message), "");
					}
					return valueResponse;
				}
				// Without the event hub, each document is sent in its own call, all in parallel.
				// The method waits for every call and keeps only the responses that did not
				// succeed.
				IEnumerable<Response> failedResponses = (from m in Task.WhenAll((from o in streams
					select Task.Run(() => _client.SendDocAsync(o.Id, o.LanguageRouting, o.Document))).ToArray()).Result
					where m.Result != Result.Success
					select m).ToArray();
				if (!failedResponses.Any())
				{
					_logger.Information("Index content: " + contentsGuids + " success!");
					return new Response
					{
						Result = Result.Success
					};
				}
				// Error messages are joined with commas, and an empty entry stands for a failure
				// with no message.
				string errorMessage = BuildIndexFailedMessage(contentsGuids, string.Join(",", failedResponses.Select((Response m) => m.Error?.Message ?? "")));
				_loggingSender.Send(LoggingType.Index, errorMessage, "");
				return new Response
				{
					Result = Result.Error,
					Error = new ResponseError
					{
						Message = errorMessage
					}
				};
			}
			catch (Exception ex)
			{
				// Any exception in serialization or sending becomes an error response instead of
				// reaching the caller.
				string exceptionMessage = BuildIndexFailedMessage(contentsGuids, ex.Message);
				_logger.Error(exceptionMessage);
				_loggingSender.Send(LoggingType.Index, exceptionMessage, ex.StackTrace);
				return new Response
				{
					Result = Result.Error,
					Error = new ResponseError
					{
						Message = exceptionMessage
					}
				};
			}
		}

		private static string BuildIndexFailedMessage(string contentGuids, string message)
		{
			// Example: guids "a,b" and message "timeout" give "Indexing failed for content: a,b.
			// Exception: timeout".
			return string.Concat("Indexing failed for content: ", contentGuids, ". Exception: ", message);
		}

		/// <summary>
		/// Builds the document dictionary. Base fields come first, then property entries, which
		/// overwrite a base field with the same key.
		/// </summary>
		private Dictionary<string, object> AddSearchableSuffix(ContentType contentType, ContentApiModel contentApiModel)
		{
			Dictionary<string, object> results = AddSearchableSuffixToBaseFields(contentApiModel);
			foreach (KeyValuePair<string, object> item in AddSearchableSuffixToProperties(contentType, contentApiModel.Properties))
			{
				if (results.ContainsKey(item.Key))
				{
					results[item.Key] = item.Value;
				}
				else
				{
					results.Add(item.Key, item.Value);
				}
			}
			return results;
		}

		private Dictionary<string, object> AddSearchableSuffixToBaseFields(ContentApiModel content)
		{
			Dictionary<string, object> results = new Dictionary<string, object>();
			if (content == null)
			{
				return results;
			}
			// Reads every public property of the API model by reflection. "Properties" is passed
			// by name, and its entries are handled separately by AddSearchableSuffixToProperties.
			content.GetType().ForEachProperty(delegate(PropertyInfo property)
			{
				object value = property.GetValue(content);
				// A base field listed in SearchableBaseFields, such as one named "Name", is stored
				// as "Name___searchable". Other fields keep their names.
				if (ContentTypeSerializer.SearchableBaseFields.Contains(property.Name))
				{
					results.Add(property.Name + "___searchable", value);
				}
				else
				{
					results.Add(property.Name, value);
				}
			}, "Properties");
			return results;
		}

		private IDictionary<string, object> AddSearchableSuffixToProperties(ContentType contentType, IDictionary<string, object> properties)
		{
			Dictionary<string, object> results = new Dictionary<string, object>();
			if (contentType == null)
			{
				// Without a content type, the properties are returned unchanged, with no suffix
				// and no flattening.
				return properties;
			}
			foreach (KeyValuePair<string, object> kvp in properties)
			{
				// SingleOrDefault throws if two definitions share the name; the batch-level catch
				// turns that into an error response.
				PropertyDefinition propertyDefinition = contentType.PropertyDefinitions.SingleOrDefault((PropertyDefinition x) => x.Name == kvp.Key);
				// "Content" is always searchable because it is the key ExtractMediaData fills with
				// extracted media text.
				bool isSearchable = (propertyDefinition?.Searchable ?? false) || kvp.Key.Equals("Content");
				string newKey = (isSearchable ? (kvp.Key + "___searchable") : kvp.Key);
				// Values that can flatten themselves are replaced by their flattened form before
				// conversion.
				object propertyValue = ((!(kvp.Value is IFlattenableProperty flattenBlockProperty)) ? kvp.Value : flattenBlockProperty.Flatten());
				// The searchable flag is handed down, so keys of nested objects get the suffix
				// too.
				object value = CreateSearchableDictionary(isSearchable, propertyValue);
				results.Add(newKey, value);
			}
			return results;
		}

		/// <summary>
		/// Writes read access and RBAC entries into the model's properties. When the item has no
		/// security descriptor of its own, it uses its parent's descriptor, but only if the content
		/// type's base is listed in ParentAccessRightContentBaseTypes.
		/// </summary>
		private void AddAccessRights(IContent content, ContentApiModel contentApiModel)
		{
			IContentSecurityDescriptor contentSecurityDescriptor = _contentSecurityRepository.Get(content.ContentLink);
			if (contentSecurityDescriptor == null)
			{
				ContentType contentType = _contentTypeRepository.Load(content.ContentTypeID);
				if (_contentSerializer.ParentAccessRightContentBaseTypes.Any((string x) => x.Equals(contentType?.Base.ToString())))
				{
					contentSecurityDescriptor = _contentSecurityRepository.Get(content.ParentLink);
				}
			}
			// A null descriptor yields empty user and role lists and an empty _rbac list.
			IEnumerable<string> usersWithReadAccess = GetNamesWithReadAccess(contentSecurityDescriptor, SecurityEntityType.User);
			IEnumerable<string> rolesWithReadAccess = GetNamesWithReadAccess(contentSecurityDescriptor, SecurityEntityType.Role);
			contentApiModel.Properties.Add("UsersWithReadAccess", usersWithReadAccess);
			contentApiModel.Properties.Add("RolesWithReadAccess", rolesWithReadAccess);
			contentApiModel.Properties.Add("_rbac", BuildContentRbac(contentSecurityDescriptor));
		}

		/// <summary>
		/// Recursively turns a property value into index-ready data. Types that IsSpecialType
		/// rejects, plus plain object and object[], are returned as they are. Dictionaries and
		/// generic collections are converted element by element. Nested API models go back through
		/// AddSearchableSuffix. Any other object becomes a dictionary of its non-null properties.
		/// </summary>
		private object CreateSearchableDictionary(bool searchable, object value)
		{
			if (value == null)
			{
				return null;
			}
			Type type = value.GetType();
			if (!type.IsSpecialType())
			{
				return value;
			}
			if (type == typeof(object) || type == typeof(object[]))
			{
				return value;
			}
			if (value is IDictionary<string, object> dict)
			{
				return dict.ToDictionary((KeyValuePair<string, object> item) => item.Key, (KeyValuePair<string, object> item) => CreateSearchableDictionary(searchable, item.Value));
			}
			if (type.IsGenericType)
			{
				List<object> values = new List<object>();
				// Generic values are enumerated through dynamic, so a generic type that is not
				// enumerable fails at run time with a binder exception.
				dynamic enumerableValue = value;
				foreach (dynamic item in enumerableValue)
				{
					values.Add(CreateSearchableDictionary(searchable, item));
				}
				return values;
			}
			if (value is ContentApiModel contentApiModel)
			{
				// The content type is matched by the last name in the model's ContentType list. If
				// none matches, AddSearchableSuffix keeps that model's properties unchanged.
				ContentType contentType = _contentTypeLoader.GetContentTypes().FirstOrDefault((ContentType m) => m.Name == contentApiModel.ContentType.Last());
				return AddSearchableSuffix(contentType, contentApiModel);
			}
			Dictionary<string, object> results = new Dictionary<string, object>();
			type.ForEachProperty(delegate(PropertyInfo property)
			{
				object propertyValue = property.GetValue(value);
				// Skips nulls and a property that returns the object itself, so a direct
				// self-reference does not recurse forever.
				if (propertyValue != null && propertyValue != value)
				{
					KeyValuePair<string, object> keyValuePair = CreatePropertyKeyPair(searchable, property.Name, propertyValue);
					results.Add(keyValuePair.Key, keyValuePair.Value);
				}
			});
			return results;
		}

		/// <summary>
		/// Chooses the key for one property of a reflected object. Nested objects, strings and
		/// generics whose first type argument is string get the suffix when searchable; other plain
		/// values keep their name. Example: a searchable string "Title" becomes
		/// "Title___searchable", but an int "Count" stays "Count".
		/// </summary>
		private KeyValuePair<string, object> CreatePropertyKeyPair(bool searchable, string propertyName, object propertyValue)
		{
			Type propertyValueType = propertyValue?.GetType();
			string isIndexLanguage = (searchable ? "___searchable" : "");
			if (propertyValueType == null)
			{
				return new KeyValuePair<string, object>(propertyName + isIndexLanguage, CreateSearchableDictionary(searchable, propertyValue));
			}
			if (!propertyValueType.IsSpecialType())
			{
				if (propertyValue is string || (propertyValueType.IsGenericType && propertyValueType.GetGenericArguments()[0] == typeof(string)))
				{
					return new KeyValuePair<string, object>(propertyName + isIndexLanguage, propertyValue);
				}
				return new KeyValuePair<string, object>(propertyName, propertyValue);
			}
			return new KeyValuePair<string, object>(propertyName + isIndexLanguage, CreateSearchableDictionary(searchable, propertyValue));
		}

		private IEnumerable<string> GetNamesWithReadAccess(IContentSecurityDescriptor contentSecurityDescriptor, SecurityEntityType securityEntityType)
		{
			// Keeps entries of the requested entity type whose access includes the Read flag. The
			// descriptor must be an IEditableSecurityDescriptor, or the cast throws.
			return from x in (((IEditableSecurityDescriptor)contentSecurityDescriptor)?.Entries ?? Enumerable.Empty<AccessControlEntry>()).Where((AccessControlEntry x) => x.EntityType == securityEntityType && x.Access.HasFlag(AccessLevel.Read))
			select x.Name;
		}

		/// <summary>
		/// Makes one "u:" or "r:" string per access flag for every user and role entry. Example: a
		/// role Editors with Read and Edit yields "r:Editors:Read" and "r:Editors:Edit", because
		/// the flags text "Read, Edit" is split on commas and trimmed.
		/// </summary>
		private IEnumerable<string> BuildContentRbac(IContentSecurityDescriptor contentSecurityDescriptor)
		{
			return (from t in (((IEditableSecurityDescriptor)contentSecurityDescriptor)?.Entries ?? Enumerable.Empty<AccessControlEntry>()).Where((AccessControlEntry x) => x.EntityType == SecurityEntityType.User || x.EntityType == SecurityEntityType.Role)
				select t).SelectMany(delegate(AccessControlEntry t)
			{
				string arg = ((t.EntityType == SecurityEntityType.User) ? "u" : "r");
				return CreateRBACPermissionStrings(arg, t.Name, t.Access.ToString().Split(','));
			}).ToList();
		}

		private IEnumerable<string> CreateRBACPermissionStrings(string entityType, string name, IEnumerable<string> accessLevels)
		{
			return accessLevels.Select((string t) => entityType + ":" + name + ":" + t.Trim());
		}

		public async Task<Response> DeleteAsync(DeleteItemModel deleteItems)
		{
			// Wraps one item so both overloads share the batch path.
			return await DeleteAsync(new DeleteItemModel[1] { deleteItems });
		}

		public async Task<Response> DeleteAsync(IEnumerable<DeleteItemModel> deleteItems)
		{
			// The log text relies on DeleteItemModel's string form.
			_logger.Information("Deleting content: " + string.Join(",", deleteItems));
			try
			{
				ValueResponse<StreamResponse> valueResponse = await _client.StreamAsync(from t in deleteItems
					select new StreamDeleteOperation
					{
						Id = t.Id,
						LanguageRouting = ((!string.IsNullOrEmpty(t.Language)) ? t.Language : null)
					});
				// Success is judged by a missing Error, and only then is the journal id logged.
				if (valueResponse.Error == null)
				{
					_logger.Information("Delete content: " + string.Join(",", deleteItems) + ". JournalId: " + valueResponse.Value.JournalId);
				}
				return valueResponse;
			}
			catch
			{
				// Any failure becomes a bare error response with no message; only the item list is
				// logged.
				_logger.Error("Deleting failed for content: " + string.Join(",", deleteItems));
				return new Response
				{
					Result = Result.Error
				};
			}
		}

		/// <summary>
		/// Derives the index id from an item. Content with no language falls back to the invariant
		/// culture's name, and content that is not versionable, or has no status, counts as
		/// NotCreated.
		/// </summary>
		public static string GetId(IContent content)
		{
			string language = content.LanguageBranch() ?? CultureInfo.InvariantCulture.ToString();
			VersionStatus versionStatus;
			if (!(content is IVersionable versionable))
			{
				versionStatus = VersionStatus.NotCreated;
			}
			else
			{
				VersionStatus? status = versionable.Status;
				versionStatus = ((!status.HasValue) ? VersionStatus.NotCreated : status.GetValueOrDefault());
			}
			return GetId(content.ContentGuid, content.ContentLink?.WorkID, language, versionStatus);
		}

		/// <summary>
		/// Examples: a null status gives "{guid}". Work id 5, language en and CheckedOut give
		/// "{guid}_5_en_CheckedOut". Published gives "{guid}_en_Published" whatever the work id, so
		/// every published version maps to the same document.
		/// </summary>
		public static string GetId(Guid contentGuid, int? workId, string language, VersionStatus? status)
		{
			if (!status.HasValue)
			{
				return $"{contentGuid}";
			}
			if (workId.HasValue && workId != 0 && status != VersionStatus.Published)
			{
				return $"{contentGuid}_{workId}_{language}_{status}";
			}
			return $"{contentGuid}_{language}_{status}";
		}

		/// <summary>
		/// Returns media content whose "Content" property holds text extracted by the client, or
		/// null if anything throws. The caller then skips the item.
		/// </summary>
		private async Task<IContent> ExtractMediaData(IContent content)
		{
			try
			{
				_logger.Information($"Extract content: {content.ContentGuid}");
				IContentMedia mediaContent = (IContentMedia)content;
				IReadOnly iReadOnly = content as IReadOnly;
				IContent newContent = content;
				if (iReadOnly != null)
				{
					// Works on a writable clone, so setting "Content" does not change the
					// read-only instance that was passed in.
					newContent = (IContent)iReadOnly.CreateWritableClone();
				}
				if (mediaContent.BinaryData == null)
				{
					// Media with no binary data is indexed without extracted text.
					return newContent;
				}
				ValueResponse<Extract> extractContent;
				using (Stream binaryStream = mediaContent.BinaryData.OpenRead())
				{
					// The stream is disposed as soon as the extract call returns.
					extractContent = await _client.ExtractAsync(binaryStream, null);
				}
				// An error that carries a message is reported and the item is indexed without
				// text. An error with no message falls through and sets "Content" from whatever
				// text is present.
				if (extractContent.Result == Result.Error && !string.IsNullOrEmpty(extractContent.Error?.Message))
				{
					string stringResult = $"Extracting failed for content: {mediaContent.ContentGuid}. Response message: {extractContent.Error?.Message}";
					_loggingSender.Send(LoggingType.Unhandled, stringResult, "");
					return newContent;
				}
				newContent.Property.Set("Content", new PropertyLongString(extractContent.Value?.Text));
				return newContent;
			}
			catch (Exception error)
			{
				_logger.Error($"An exception occurred while extract content: {content.ContentGuid}. {error.Message}");
				return null;
			}
		}

		/// <summary>
		/// Collects items that reference the link, then items that reference those, down to
		/// maxLevels. Example: with 2, direct references are added, the limit drops to 1, their own
		/// references are added, and then recursion stops at 0. The limit bounds reference cycles;
		/// repeats are left for Distinct.
		/// </summary>
		private IEnumerable<ReferenceInformation> GetContentReferences(ContentReference contentReference, int maxLevels)
		{
			List<ReferenceInformation> contentReferences = new List<ReferenceInformation>();
			if (contentReference == null)
			{
				return contentReferences;
			}
			IEnumerable<ReferenceInformation> references = _contentRepository.GetReferencesToContent(contentReference, permanentLinksOnly: false);
			if (references != null && references.Any())
			{
				contentReferences.AddRange(references);
				maxLevels--;
				if (maxLevels > 0)
				{
					contentReferences.AddRange(references.SelectMany((ReferenceInformation item) => GetContentReferences(item.OwnerID, maxLevels)));
				}
			}
			return contentReferences;
		}

		/// <summary>
		/// Returns children and deeper descendants down to maxLevels levels. With 2, children and
		/// grandchildren are returned. The result is lazy and is built when the caller enumerates
		/// it.
		/// </summary>
		private IEnumerable<IContent> GetChildContents(ContentReference contentLink, int maxLevels)
		{
			List<IContent> children = new List<IContent>();
			if (contentLink == null)
			{
				return children;
			}
			IEnumerable<IContent> contentChildren = _contentRepository.GetChildren<IContent>(contentLink);
			if (contentChildren == null || !contentChildren.Any())
			{
				return children;
			}
			maxLevels--;
			if (maxLevels > 0)
			{
				return contentChildren.Concat(contentChildren.SelectMany((IContent item) => GetChildContents(item.ContentLink, maxLevels)));
			}
			return contentChildren;
		}

		private IEnumerable<IContent> GetContentVersions(ReferenceInformation referenceInformation)
		{
			return GetContentVersions(referenceInformation.OwnerID);
		}

		/// <summary>
		/// With AllowSyncDraftContent, loads every version whose status is in
		/// _supportedVersionStatus. Otherwise it loads only the item at the given link. Any
		/// exception is logged and reported, and an empty list is returned so indexing can go on.
		/// </summary>
		private IEnumerable<IContent> GetContentVersions(ContentReference contentLink)
		{
			try
			{
				if (_options.AllowSyncDraftContent)
				{
					return (from v in _contentVersionRepository.List(contentLink)
						where v != null && !ContentReference.IsNullOrEmpty(v.ContentLink) && _supportedVersionStatus.Contains(v.Status)
						select _contentRepository.Get<IContent>(v.ContentLink)).ToList();
				}
				if (!ContentReference.IsNullOrEmpty(contentLink))
				{
					return new List<IContent>
					{
						_contentRepository.Get<IContent>(contentLink)
					};
				}
				return new List<IContent>();
			}
			catch (Exception ex)
			{
				string errorMessage = $"Get content references for content: {contentLink.ID}. Exception: {ex.Message}";
				_logger.Error(errorMessage);
				_loggingSender.Send(LoggingType.Index, errorMessage, ex.StackTrace);
				return new List<IContent>();
			}
		}

		private void SetParentLinkForContentApiModel(IContent content, ContentApiModel contentApiModel)
		{
			// Fills the parent link only when the item has one and the serializer left the model's
			// parent empty.
			if (!ContentReference.IsNullOrEmpty(content.ParentLink) && ContentModelReference.IsNullOrEmpty(contentApiModel.ParentLink))
			{
				contentApiModel.ParentLink = _contentReferenceConverter.GetContentModelReference(content.ParentLink);
			}
		}

		/// <summary>
		/// Adds each existing language of the item with its canonical URL for the link without a
		/// version. It skips languages that CompareLanguageModel finds already present in the
		/// model.
		/// </summary>
		private void SetExistLanguagesForContentApiModel(IContent content, ContentApiModel contentApiModel)
		{
			if (!(content is ILocalizable localizable) || localizable.ExistingLanguages == null)
			{
				return;
			}
			if (contentApiModel.ExistingLanguages == null)
			{
				contentApiModel.ExistingLanguages = new List<LanguageModel>();
			}
			IEnumerable<ContentLanguageModel> languages = from x in localizable.ExistingLanguages
				select new ContentLanguageModel
				{
					DisplayName = x.DisplayName,
					Name = x.Name,
					Link = _urlResolver.GetUrl(content.ContentLink.ToReferenceWithoutVersion(), x.Name, new UrlResolverArguments
					{
						ForceCanonical = true
					})
				} into languageModel
				where !contentApiModel.ExistingLanguages.Any((LanguageModel c) => c.CompareLanguageModel(languageModel))
				select languageModel;
			contentApiModel.ExistingLanguages.AddRange(from x in languages
				where x != null
				select x);
		}
	}
}
