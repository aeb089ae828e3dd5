/*
 * Declares a lookup of content referencing a given item, bounded by a level limit; the result is a
 * set, so it holds no duplicates.
 */
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.Core.Internal;


internal interface IReferenceResolver
{
    /// <summary>
    /// Get a content reference that point to the specified id.
    /// </summary>
    HashSet<ContentReference> GetReferencing(ContentReference contentLink, int maxLevels, bool fetchForAllTypes = false);
}
