/*
 * Loads a content item by reference and returns it only when it qualifies for indexing. It must
 * not be deleted, its type must be among the loaded content types, and the indexing evaluator must
 * allow it. Unless the content version sync mode includes drafts, it must also be published;
 * otherwise null is returned.
 */
using System.Linq;
using EPiServer;
using EPiServer.Core;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

#pragma warning disable SA1600
namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
	public class ContentIndexingLoader : IContentIndexingLoader
	{
		private readonly IContentTypeLoader _contentTypeLoader;
		private readonly IContentLoader _contentLoader;
		private readonly IOptions<QueryOptions> _queryOption;
		private readonly IPublishedStateAssessor _publishedStateAssessor;
		private readonly IIndexingEvaluator _indexingEvaluator;

		public ContentIndexingLoader(
			IContentLoader contentLoader,
			IContentTypeLoader contentTypeLoader,
			IPublishedStateAssessor publishedStateAssessor,
			IIndexingEvaluator indexingEvaluator,
			IOptions<QueryOptions> queryOptions)
		{
			_contentTypeLoader = contentTypeLoader;
			_contentLoader = contentLoader;
			_queryOption = queryOptions;
			_publishedStateAssessor = publishedStateAssessor;
			_indexingEvaluator = indexingEvaluator;
		}

		public IContent Load(ContentReference reference)
		{
			// When TryGet reports failure, the out value is returned directly, without any of the
			// later checks.
			if (_contentLoader.TryGet(reference, out IContent content) == false)
			{
				return content;
			}

			var contentTypeIds = _contentTypeLoader.GetContentTypes().Select(t => t.ID).ToHashSet();
			var isSyncDraft = _queryOption.Value.ContentVersionSyncMode.IsSyncDraft();
			var isContentValid = !content.IsDeleted && contentTypeIds.Contains(content.ContentTypeID) && _indexingEvaluator.CanIndex(content);

			// In draft sync mode the published check is skipped, so unpublished but otherwise
			// valid content is returned.
			if (!isContentValid || (!isSyncDraft && !_publishedStateAssessor.IsPublished(content)))
			{
				return null;
			}

			return content;
		}
	}
}
