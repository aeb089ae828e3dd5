/*
 * Pairs a custom property type's name and metadata with the names it depends on; SortCustomTypes
 * matches those names against Name or [Name].
 */
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    [DebuggerDisplay("{Name}")]
    public class CustomPropertyTypeModel
    {
        public string Name { get; set; }

        public PropertyTypeMetadata PropertyTypeMetadata { get; set; }

        public IEnumerable<string> Dependencies { get; set; }
    }
}
