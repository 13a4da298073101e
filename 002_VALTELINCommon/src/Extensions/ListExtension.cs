/*
 * Adds two or more elements to a List in argument order, element1 and element2 first, then the
 * params array.
 */
using System.Collections.Generic;

namespace VALTELIN.Common.Extensions
{
	public static class ListExtension
	{
		public static void Add<TElement>(this List<TElement> @this, TElement element1, TElement element2, params TElement[] elements)
		{
			@this.Add(element1);
			@this.Add(element2);
			@this.AddRange(elements);
		}
	}
}
