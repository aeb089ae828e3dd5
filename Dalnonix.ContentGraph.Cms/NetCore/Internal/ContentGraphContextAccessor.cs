/*
 * Holds the current ContentGraphContext in a static AsyncLocal, so every accessor shares it while
 * each async flow sees its own value.
 */
using EPiServer.Framework.Localization;
using System.Threading;

namespace Dalnonix.ContentGraph.Cms.NetCore.Internal
{
    public class ContentGraphContextAccessor : IContentGraphContextAccessor
    {
        private static readonly AsyncLocal<ContentGraphContext> AsyncLocalContext = new();
        public ContentGraphContext Context { get => AsyncLocalContext.Value; set => AsyncLocalContext.Value = value; }
    }
}
