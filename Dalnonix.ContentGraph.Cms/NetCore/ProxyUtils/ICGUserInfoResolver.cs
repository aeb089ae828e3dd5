/*
 * Exposes a user name and that user's roles.
 */
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.NetCore.ProxyUtils
{
    public interface ICGUserInfoResolver
    {
        string UserName { get; }
        IEnumerable<string> Roles { get; }
    }
}
