using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.Internal
{
	/// <summary>
	/// Provides methods for working with <see cref="IEnumerable{T}"/> typed objects.
	/// </summary>
	internal static class EnumerableExtensions
	{
		/// <summary>
		/// Return the provided ienumerable as an <see cref="IList{T}"/>. If
		/// <paramref name="enumerable"></paramref> is already a list, then return that,
		/// otherwise enumerate the enumerable and add it to a list then return that.
		/// </summary>
		/// <typeparam name="T">the nested element type of the list</typeparam>
		/// <param name="enumerable">the enumerable to convert into a list</param>
		/// <returns>an <see cref="IList{T}"/></returns>
		public static IList<T> AsList<T>(this IEnumerable<T> enumerable)
		{
			if (enumerable == null)
			{
				throw new ArgumentNullException(nameof(enumerable));
			}

			// An existing list is returned as is, not copied, so changes through the result affect
			// the caller's collection.
			return enumerable as IList<T> ?? enumerable.ToList();
		}
	}
}
