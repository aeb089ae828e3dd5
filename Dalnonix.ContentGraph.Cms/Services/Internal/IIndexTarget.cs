/*
 * Exposes the content root reference that an index target covers.
 */
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.Services.Internal
{
    public interface IIndexTarget
    {
        ContentReference ContentRoot { get; }
    }
}
