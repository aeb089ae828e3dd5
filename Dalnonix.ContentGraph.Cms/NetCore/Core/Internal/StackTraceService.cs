/*
 * Reports whether the current call passed through the CMS shell's internal REST layer, by
 * searching every frame of a fresh stack trace for a method whose text contains that namespace.
 */
using EPiServer.ServiceLocation;
using System.Diagnostics;
using System.Linq;
using Dalnonix.ContentGraph.Cms.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

[ServiceConfiguration(typeof(IStackTraceService), Lifecycle = ServiceInstanceScope.Transient)]
public class StackTraceService : IStackTraceService
{
    public bool IsChangedFromUI()
    {
        return GetStackFrames().Any(x => x.GetMethod().ToString().Contains("EPiServer.Cms.Shell.UI.Rest.Internal"));
    }

    private StackFrame[] GetStackFrames()
    {
        return new StackTrace().GetFrames();
    }
}
