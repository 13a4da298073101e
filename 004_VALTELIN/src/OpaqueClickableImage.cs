using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VALTELIN
{
    /// <summary>
    /// A simple subclass of Image that changes the transparency hit-test
    /// behavior so it ignores transparent areas instead of treating the
    /// bounding box as clickable.
    /// </summary>
    internal class OpaqueClickableImage : Image
    {
        /// <summary>
        /// Override HitTestCore to check image transparency.
        /// </summary>
        /// <param name="hitTestParameters">Hit-test parameters.</param>
        /// <returns>A valid hit-test result.</returns>
        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            // This assumes Source is a BitmapSource; any other ImageSource makes the cast throw.
            BitmapSource bitmap = (BitmapSource)this.Source;
            // Maps the hit point from layout size to pixel size: on a 200-wide control showing a
            // 100-pixel bitmap, X 150 becomes pixel 75.
            var x = (int)(hitTestParameters.HitPoint.X / this.ActualWidth * bitmap.PixelWidth);
            var y = (int)(hitTestParameters.HitPoint.Y / this.ActualHeight * bitmap.PixelHeight);

            // 4 bytes per pixel; copy out alpha channel and test against threshold
            var pixel = new byte[4];
            // A 4-byte pixel buffer with stride 4 fits only 32-bit formats whose alpha is the
            // fourth byte, such as Bgra32.
            bitmap.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
            // Alpha below 10 out of 255 counts as transparent, so clicks there pass through to
            // whatever lies underneath.
            if (pixel[3] < 10)
            {
                return null;
            }

            return new PointHitTestResult(this, hitTestParameters.HitPoint);
        }
    }
}
