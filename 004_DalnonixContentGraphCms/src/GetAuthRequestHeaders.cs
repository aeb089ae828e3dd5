/*
 * Builds the two identity headers sent with each graph search: CG-Username carries the name as
 * given, and CG-Roles joins the roles with commas, e.g. "WebEditors,WebAdmins".
 */
using System.Collections.Generic;
namespace Dalnonix.ContentGraph.Cms
{
    public class GetAuthRequestHeaders
    {
        public static Dictionary<string, string> GetCustomRequestHeaders(string username, IEnumerable<string> roles)
        {
            return new Dictionary<string, string>()
            {
                {
                    "CG-Username",
                    username
                },
                {
                    "CG-Roles",
                    string.Join(",", roles)
                }
            };
        }
    }
}
