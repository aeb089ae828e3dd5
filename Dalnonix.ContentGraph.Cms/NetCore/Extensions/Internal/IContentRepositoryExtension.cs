using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal
{
	/// <summary>
	/// Content repository extension methods.
	/// </summary>
	public static class IContentRepositoryExtension
	{
		/// <summary>
		/// Gets a list of all references in all nested properties on this block, including all nested blocks.
		/// </summary>
		/// <param name="contentRepository">Content repository</param>
		/// <param name="contentReference">Content reference</param>
		/// <param name="maxLevels">Max recursive level to looking for further code reference</param>
		/// <returns>IEnumerable{ReferenceInformation}</returns>
		public static IEnumerable<ReferenceInformation> GetReferencesToContent(
			this IContentRepository contentRepository,
			ContentReference contentReference,
			int maxLevels)
		{
			List<ReferenceInformation> allReferences = new List<ReferenceInformation>();

			// A null reference gives an empty list instead of an exception.
			if (contentReference == null)
			{
				return allReferences;
			}

			IEnumerable<ReferenceInformation> updatedReferences = contentRepository.GetReferencesToContent(contentReference, false);

			if (updatedReferences != null && updatedReferences.Any())
			{
				allReferences.AddRange(updatedReferences);

				// maxLevels counts levels including this one: with 1 only direct references are
				// returned, with 3 references of references are followed twice more.
				if (--maxLevels <= 0)
				{
					return allReferences;
				}

				// Owners are followed one level deeper; the same owner reached by several paths is
				// added once for each.
				allReferences.AddRange(updatedReferences.SelectMany(item => contentRepository.GetReferencesToContent(item.OwnerID, maxLevels)));
			}

			return allReferences;
		}
	}
}
