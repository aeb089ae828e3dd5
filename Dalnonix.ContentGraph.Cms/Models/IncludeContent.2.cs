/*
 * Holds the content IDs and content type names to include; both start as empty, non-null lists.
 */
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Models
{
    public class IncludeContent
    {
        public ICollection<int> ContentIds { get; set; } = new List<int>();
        public ICollection<string> ContentTypes { get; set; } = new List<string>();
    }
}
