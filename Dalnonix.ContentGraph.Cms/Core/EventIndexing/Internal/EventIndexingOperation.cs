/*
 * Base record for queued operations, carrying the hash-check skip flag and an optional caller
 * identity.
 */
using System.Security.Principal;

namespace Dalnonix.ContentGraph.Cms.Core.EventIndexing.Internal
{
    internal abstract record EventIndexingOperation
    {
        public bool SkipHashCheck { get; set; }

        public IPrincipal? Principal { get; set; }
    }
}
