/*
 * Holds content IDs and content type names to include; both lists start empty rather than null.
 */
using System.Collections.Generic;
using Dalnonix.ContentGraph.Cms.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.Models;

public class IncludeContent
{
    public ICollection<int> ContentIds { get; set; } = new List<int>();

    public ICollection<string> ContentTypes { get; set; } = new List<string>();
}
