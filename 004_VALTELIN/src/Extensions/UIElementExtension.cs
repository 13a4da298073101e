/*
 * Reads and writes an element's Canvas.Left and Canvas.Top attached properties as a Point, which
 * position it only inside a Canvas.
 */
using System.Windows;
using System.Windows.Controls;

namespace VALTELIN.Extensions
{
    public static class UIElementExtension
    {
        public static Point GetLocation(this UIElement @this)
        {
            // A coordinate that was never set comes back as NaN.
            return new Point(Canvas.GetLeft(@this), Canvas.GetTop(@this));
        }

        public static void SetLocation(this UIElement @this, Point location)
        {
            @this.SetLocation(location.X, location.Y);
        }

        public static void SetLocation(this UIElement @this, double x, double y)
        {
            Canvas.SetLeft(@this, x);
            Canvas.SetTop(@this, y);
        }
    }
}
