using System;

namespace Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi
{
    // don't think we need any data
    internal class ConventionChangeEventArgs : EventArgs
    {
    }
}
