/*
 * Gives the zero-based index of the first element satisfying a predicate, or -1 when none does or
 * the sequence is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALTELIN.Common.Extensions
{
	public static class IEnumerableExtension
	{
		public static int IndexOf<TElement>(this IEnumerable<TElement> @this, Predicate<TElement> condition)
		{
			// Incremented before each test, so the first element is 0; Any stops at the match,
			// leaving index on it.
			var index = -1;
			return @this.Any(x =>
			{
				index++;
				return condition(x);
			}) ? index : -1;
		}
	}
}
