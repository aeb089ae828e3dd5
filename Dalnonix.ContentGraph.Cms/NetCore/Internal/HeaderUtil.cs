/*
 * Builds a one-entry header dictionary that sends a job id as "og-job-id".
 */
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.NetCore.Internal;
internal class HeaderUtil
{
    internal static Dictionary<string, string> CreateJobIdHeader(string value) =>
        new Dictionary<string, string> { { "og-job-id", value } };
}
