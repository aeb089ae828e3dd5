/*
 * Decides whether a content item may be indexed and, separately, whether a content type may be
 * synced.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    /// <summary>
    /// Evaluates whether the specified content can be indexed.
    /// </summary>
    public interface IIndexingEvaluator
    {
        bool CanIndex(IContent content);

        bool CanSyncContentType(ContentType contentType);
    }
}
