// Stand-in for OxyPlot.Wpf (Series, LineSeries, StairStepSeries elements), which no package registry here serves in
// a version that fits OxyPlot.Core 2.2.0. Each element holds the XAML settings and its ItemsSource and copies them
// onto its OxyPlot.Core series (InternalSeries), which the Plot puts into its model.
using System.Collections;
using System.Windows.Controls;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    public abstract class Series : ItemsControl
    {
        protected Series(OxyPlot.Series.Series internalSeries)
        {
            InternalSeries = internalSeries;
        }

        public OxyPlot.Series.Series InternalSeries { get; }

        public string Title { get; set; }

        public Color Color { get; set; } = Colors.Transparent;

        protected internal virtual void SynchronizeProperties()
        {
            InternalSeries.Title = Title;
            InternalSeries.IsVisible = Visibility == System.Windows.Visibility.Visible;
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            // As in OxyPlot.Wpf, new data is plotted at once.
            (Parent as PlotBase)?.InvalidatePlot();
        }
    }

    public class LineSeries : Series
    {
        public LineSeries() : this(new OxyPlot.Series.LineSeries())
        {
        }

        protected LineSeries(OxyPlot.Series.LineSeries internalSeries) : base(internalSeries)
        {
        }

        public string DataFieldX { get; set; }

        public string DataFieldY { get; set; }

        public string YAxisKey { get; set; }

        protected internal override void SynchronizeProperties()
        {
            base.SynchronizeProperties();
            var series = (OxyPlot.Series.LineSeries)InternalSeries;
            series.ItemsSource = ItemsSource;
            series.DataFieldX = DataFieldX;
            series.DataFieldY = DataFieldY;
            series.YAxisKey = YAxisKey;
            series.Color = Color.A == 0 ? OxyColors.Automatic : Color.ToOxyColor();
        }
    }

    public class StairStepSeries : LineSeries
    {
        public StairStepSeries() : base(new OxyPlot.Series.StairStepSeries())
        {
        }
    }
}
