/*
 * Disposes every element of a list, last to first, and then empties the list.
 */
using VALTELIN.ViewModels;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace VALTELIN.Extensions
{
    public static class IListExtension
    {
        public static void ClearWithDispose<TElement>(this IList<TElement> @this)
            where TElement : IDisposable
        {
            for (int i = @this.Count - 1; i >= 0; i--)
            {
                @this[i].Dispose();
            }
            // Clear runs only after every Dispose returns; if one throws, the list keeps all its
            // items.
            @this.Clear();
        }
    }
}
