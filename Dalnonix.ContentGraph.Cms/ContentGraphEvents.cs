/*
 * Holds a replaceable async hook for preview URL generation that defaults to a completed no-op;
 * the internal method invokes whichever delegate is currently assigned.
 */
using System;
using System.Threading.Tasks;
using Dalnonix.ContentGraph.Cms.NetCore.Preview;

namespace Dalnonix.ContentGraph.Cms
{
    public sealed class ContentGraphEvents
    {
        public Func<PreviewUrlHandlerContext, Task> OnGeneratingPreviewUrl { get; set; } = _ => Task.CompletedTask;

        internal Task GeneratingPreviewUrl(PreviewUrlHandlerContext context)
        {
            return OnGeneratingPreviewUrl.Invoke(context);
        }
    }
}
