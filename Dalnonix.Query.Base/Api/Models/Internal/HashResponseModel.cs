/*
 * The stored hash versions of documents, by document id, as answered by the _mget endpoint.
 */
using System.Collections.Generic;

namespace Dalnonix.Query.Base.Api.Models.Internal
{
    public class HashResponseModel
    {
        public IDictionary<string, string> Hashes { get; set; }
    }
}
