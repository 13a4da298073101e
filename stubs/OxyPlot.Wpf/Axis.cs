// Stand-in for OxyPlot.Wpf (Axis, LinearAxis, DateTimeAxis elements), which no package registry here serves in a
// version that fits OxyPlot.Core 2.2.0. Each element holds the XAML settings and copies them onto its
// OxyPlot.Core axis (InternalAxis), which the Plot puts into its model.
using System.Windows;
using OxyPlot.Axes;

namespace OxyPlot.Wpf
{
    public abstract class Axis : FrameworkElement
    {
        protected Axis(OxyPlot.Axes.Axis internalAxis)
        {
            InternalAxis = internalAxis;
        }

        public OxyPlot.Axes.Axis InternalAxis { get; }

        public AxisPosition Position { get; set; } = AxisPosition.Left;

        public string Key { get; set; }

        public string StringFormat { get; set; }

        public double Minimum { get; set; } = double.NaN;

        public double Maximum { get; set; } = double.NaN;

        protected internal virtual void SynchronizeProperties()
        {
            InternalAxis.Position = Position;
            InternalAxis.Key = Key;
            InternalAxis.StringFormat = StringFormat;
            InternalAxis.Minimum = Minimum;
            InternalAxis.Maximum = Maximum;
        }
    }

    public class LinearAxis : Axis
    {
        public LinearAxis() : base(new OxyPlot.Axes.LinearAxis())
        {
        }
    }

    public class DateTimeAxis : Axis
    {
        public DateTimeAxis() : base(new OxyPlot.Axes.DateTimeAxis())
        {
            Position = AxisPosition.Bottom;
        }
    }
}
