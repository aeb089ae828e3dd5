/*
 * Builds the user, role and content-visibility headers for search graph requests; the shorter
 * overloads pass false for each omitted flag.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace Dalnonix.ContentGraph.Cms.NetCore.Internal;

public class GetAuthRequestHeaders
{
    public static Dictionary<string, string> GetCustomRequestHeaders(string username, IEnumerable<string> roles) => GetCustomRequestHeaders(username, roles, false, false);
    public static Dictionary<string, string> GetCustomRequestHeaders(string username, IEnumerable<string> roles, bool includeExpiredContent) => GetCustomRequestHeaders(username, roles, includeExpiredContent, false);
    public static Dictionary<string, string> GetCustomRequestHeaders(string username, IEnumerable<string> roles, bool includeExpiredContent, bool includeDeleted) => GetCustomRequestHeaders(username, roles, includeExpiredContent, includeDeleted, false);
    public static Dictionary<string, string> GetCustomRequestHeaders(
        string username,
        IEnumerable<string> roles,
        bool includeExpiredContent,
        bool includeDeleted,
        bool includeDeletedOnly)
    {
        // Names and roles are URL-escaped, so a comma inside a role becomes %2C and cannot split
        // the list. For example, roles "Web Admins" and "Editors" give "Web%20Admins,Editors". A
        // null username sends an empty value, while null roles make Select throw
        // ArgumentNullException.
        Dictionary<string, string> customRequestHeaders = new()
        {
            { "cg-username", Uri.EscapeDataString(username ?? string.Empty) },
            { "cg-roles", string.Join(',', roles.Select(r => Uri.EscapeDataString(r))) }
        };

        // Deleted-only sends just that flag and omits the expired and deleted headers; otherwise
        // all three flags are sent explicitly.
        if (includeDeletedOnly)
        {
            customRequestHeaders["cg-include-deleted-only"] = "true";
        }
        else
        {
            customRequestHeaders["cg-include-expired"] = includeExpiredContent ? "true" : "false";
            customRequestHeaders["cg-include-deleted"] = includeDeleted ? "true" : "false";
            customRequestHeaders["cg-include-deleted-only"] = "false";
        }

        return customRequestHeaders;
    }
}
