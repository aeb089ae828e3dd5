/*
 * Builds the headers that carry a user's name and roles on requests to the graph service.
 */
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.NetCore
{
    public class GetAuthRequestHeaders
    {
        public static Dictionary<string, string> GetCustomRequestHeaders(string username, IEnumerable<string> roles)
        {
            // Roles are joined with commas, so Editors and Admins give "Editors,Admins". A null
            // roles sequence throws.
            var requestHeader = new Dictionary<string, string>
            {
                { "CG-Username", username },
                { "CG-Roles", string.Join(',', roles)}
            };

            return requestHeader;
        }
    }
}
