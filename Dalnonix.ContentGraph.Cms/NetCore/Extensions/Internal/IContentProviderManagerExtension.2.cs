using System.Collections.Generic;
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal
{
	/// <summary>
	/// IContentProviderManager extension.
	/// </summary>
	public static class IContentProviderManagerExtension
	{
		/// <summary>
		/// Gets children recursively based on a content provider manager and a starting point for the
		/// traversal.
		/// </summary>
		/// <param name="contentProviderManager">a content provider manager</param>
		/// <param name="startingPoint">the reference point for the traversal</param>
		/// <param name="ignoreList">a list of references to ignore</param>
		/// <returns>
		/// Returns an IEnumerable of ContentReferences for all children of the starting point
		/// </returns>
		public static IEnumerable<ContentReference> GetChildrenRecursive(this IContentProviderManager contentProviderManager, ContentReference startingPoint, HashSet<ContentReference> ignoreList = null)
		{
			// Each level asks the provider that owns that reference, so trees spanning several
			// providers are walked correctly.
			var provider = contentProviderManager.ProviderMap.GetProvider(startingPoint);
			// Passing -1 for both paging arguments asks for all children in one call.
			foreach (var childReferenceResult in provider.GetChildrenReferences<IContent>(startingPoint, null, -1, -1))
			{
				// An ignored reference is skipped with its whole subtree, since recursion happens
				// only for yielded children.
				if (ignoreList != null && ignoreList.Contains(childReferenceResult.ContentLink))
				{
					continue;
				}
				yield return childReferenceResult.ContentLink;

				// Depth first: each child is yielded before its descendants, and nothing guards
				// against cycles.
				foreach (var c in contentProviderManager.GetChildrenRecursive(childReferenceResult.ContentLink, ignoreList))
				{
					yield return c;
				}
			}
		}
	}
}
