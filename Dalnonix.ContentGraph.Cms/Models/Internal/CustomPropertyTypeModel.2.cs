/*
 * Names one custom property type, holds its JSON fragment, and lists the names SortCustomTypes
 * must place before it.
 */
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    public class CustomPropertyTypeModel
    {
        public string Name { get; set; }
        public string Json { get; set; }
        public IEnumerable<string> Dependencies { get; set; }
    }
}
