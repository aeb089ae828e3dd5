/*
 * Collects path/value pairs and serializes them as JSON in the form
 * {"_Or":[["path","value"],...]}. AddPath returns the builder so calls can chain, and with no
 * pairs Build yields {"_Or":[]}.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    internal class CGPathBuilder
    {
        private readonly List<string[]> _conditions;

        internal CGPathBuilder()
        {
            _conditions = new List<string[]>();
        }

        internal CGPathBuilder AddPath(string path, string value)
        {
            _conditions.Add(new string[] { path, value });
            return this;
        }

        public string Build()
        {
            return JsonConvert.SerializeObject(new {_Or = _conditions});
        }
    }
}
