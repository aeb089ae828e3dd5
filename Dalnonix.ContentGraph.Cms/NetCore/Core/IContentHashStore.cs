/*
 * Contract for the per-content, per-deployment hash cache that lets sync skip unchanged items and
 * forget hashes one at a time or all at once.
 */
using Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    internal interface IContentHashStore
    {
        void HashContent(string contentId, Deployment deployment, string contentJson);
        bool HasSameHashAsInStore(string contentId, Deployment deployment, string contentJson);
        void Remove(string contentId, Deployment deployment);
        void Clear();
    }
}
