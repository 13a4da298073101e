// Stand-in for OxyPlot.Wpf (ConverterExtensions), which no package registry here serves in a version that fits
// OxyPlot.Core 2.2.0. Converts WPF values to their OxyPlot counterparts.
using System.Windows;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    public static class ConverterExtensions
    {
        public static ScreenPoint ToScreenPoint(this Point pt) => new ScreenPoint(pt.X, pt.Y);

        public static OxyColor ToOxyColor(this Color color) => OxyColor.FromArgb(color.A, color.R, color.G, color.B);
    }
}
