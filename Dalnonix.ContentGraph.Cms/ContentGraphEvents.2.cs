/*
 * Holds one overridable asynchronous callback that is awaited while a preview URL is produced. By
 * default it does nothing and completes at once.
 */
using System;
using System.Threading.Tasks;
using EPiServer.ContentApi.Core.Serialization;
using Dalnonix.ContentGraph.Cms.NetCore.Preview;

namespace Dalnonix.ContentGraph.Cms
{
    public sealed class ContentGraphEvents
    {
        public Func<PreviewUrlHandlerContext, Task> OnGeneratingPreviewUrl { get; set; } = context => Task.CompletedTask;

        internal Task GeneratingPreviewUrl(PreviewUrlHandlerContext context)
        {
            // If the property has been set to null, this call throws a NullReferenceException.
            return OnGeneratingPreviewUrl.Invoke(context);
        }
    }
}
