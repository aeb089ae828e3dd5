/*
 * Pairs a custom property type's name and JSON with the names it depends on.
 */
using System.Collections.Generic;

namespace Dalnonix.Query.Synchronizer.Models
{
    public class CustomPropertyTypeModel
    {
        public string Name { get; set; }

        public string Json { get; set; }

        public IEnumerable<string> Dependencies { get; set; }
    }
}
