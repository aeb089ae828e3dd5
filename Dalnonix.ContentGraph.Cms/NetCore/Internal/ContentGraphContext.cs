/*
 * Carries a mutable name that identifies the current content graph context.
 */
using EPiServer.Shell;

namespace Dalnonix.ContentGraph.Cms.NetCore.Internal
{
    public class ContentGraphContext
    {
        public ContentGraphContext(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }
}
