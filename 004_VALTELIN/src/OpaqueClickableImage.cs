using System;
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
            // Formats other than Bgra32, such as a decoded JPEG in Bgr24, are read as Bgra32, so an
            // opaque bitmap reads alpha 255.
            if (bitmap.Format != PixelFormats.Bgra32) bitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
            // Maps the hit point from layout size to pixel size: on a 200-wide control showing a
            // 100-pixel bitmap, X 150 becomes pixel 75.
            var x = (int)(hitTestParameters.HitPoint.X / this.ActualWidth * bitmap.PixelWidth);
            var y = (int)(hitTestParameters.HitPoint.Y / this.ActualHeight * bitmap.PixelHeight);
            // A point outside the control is no hit; one on the right or bottom edge maps to the
            // last pixel.
            if (x < 0 || y < 0 || x > bitmap.PixelWidth || y > bitmap.PixelHeight) return null;

            // 4 bytes per pixel; copy out alpha channel and test against threshold
            var pixel = new byte[4];
            // The Bgra32 pixel fills the 4-byte buffer with stride 4, and alpha is the fourth byte.
            bitmap.CopyPixels(new Int32Rect(Math.Min(x, bitmap.PixelWidth - 1), Math.Min(y, bitmap.PixelHeight - 1), 1, 1), pixel, 4, 0);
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
