/*
 * Loads a content item by reference and returns it only when it may be indexed. The item must be
 * found and must not be deleted. Its content type must be among the non-deleted types. It must
 * pass the indexing evaluator. Unless the configured version sync mode syncs drafts, it must also
 * be published with the schedule ignored. Any item failing these checks yields null.
 */
using EPiServer;
using EPiServer.Core;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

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
        IContent content;
        // A failed lookup returns at once and skips the type, evaluator and publish checks.
        if (!_contentLoader.TryGet(reference, out content))
        {
            return content;
        }

        // Deleted content types are excluded, so content whose type was deleted is never returned.
        // The set is rebuilt on every call.
        var contentTypeIds = _contentTypeLoader.GetContentTypes().Select(t => t.ID).ToHashSet();

        bool isSyncDraft = _queryOption.Value.ContentVersionSyncMode.IsSyncDraft();

        // Syncing the content if the content is not deleted and if the content type ID of the content is in the list of contentTypeIds.
        // If we have to sync drafts, then there´s no further conditions.
        // If not, the content can´t be checkedOut (if it´s in publishing state) - only published or expired content can be synced
        if (!content.IsDeleted
            && contentTypeIds.Contains(content.ContentTypeID)
            && _indexingEvaluator.CanIndex(content)
            && (isSyncDraft || _publishedStateAssessor.IsPublished(content, PublishedStateCondition.IgnoreSchedule)))
        {
            return content;
        }

        // Deleted content, content of an unknown type, rejected content and unpublished content
        // all end here alike.
        return null;
    }
}
