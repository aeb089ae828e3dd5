/*
 * Groups the outcome of indexing content references: failed and over-size content IDs plus service
 * responses, each starting as an empty list.
 */
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.NetCore.Models
{
    public class IndexContentReferenceResult
    {
        public IEnumerable<string> ErrorContentIds { get; set; } = new List<string>();

        public IEnumerable<Response> Responses { get; set; } = new List<Response>();

        public IEnumerable<string> ExceedingBulkSizeLimitContentIds { get; set; } = new List<string>();
    }
}
