// Stand-in for OxyPlot.Wpf (PlotBase, Plot), which no package registry here serves in a version that fits
// OxyPlot.Core 2.2.0. Plot keeps an OxyPlot.Core PlotModel (ActualModel) built from its Axes and Series elements
// and updates it on InvalidatePlot. It draws nothing, but lays the model out at its size on each update and size
// change, so that ActualModel.PlotArea and the axis transforms are set and TransformChanged is raised.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]
[assembly: XmlnsPrefix("http://oxyplot.org/wpf", "oxy")]

namespace OxyPlot.Wpf
{
    public abstract class PlotBase : Control
    {
        public PlotModel ActualModel { get; } = new PlotModel();

        public void InvalidatePlot(bool updateData = true)
        {
            UpdateModel();
            ((IPlotModel)ActualModel).Update(updateData);
            Render();
        }

        /// <summary>Lays ActualModel out at the control's size (PlotArea, axis transforms) and draws nothing.</summary>
        protected void Render()
        {
            ((IPlotModel)ActualModel).Render(new NullRenderContext(), new OxyRect(0, 0, ActualWidth, ActualHeight));
        }

        /// <summary>Brings ActualModel in step with the elements.</summary>
        protected virtual void UpdateModel()
        {
        }

        /// <summary>A render context that draws nothing and measures every text as empty.</summary>
        private class NullRenderContext : ClippingRenderContext
        {
            public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
            {
            }

            public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
            {
            }

            public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotation, HorizontalAlignment halign, VerticalAlignment valign, OxySize? maxSize)
            {
            }

            public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight) => OxySize.Empty;

            protected override void SetClip(OxyRect clippingRectangle)
            {
            }

            protected override void ResetClip()
            {
            }
        }
    }

    [ContentProperty(nameof(Series))]
    public class Plot : PlotBase
    {
        public Plot()
        {
            Axes.CollectionChanged += OnElementsChanged;
            Series.CollectionChanged += OnElementsChanged;
            // As in OxyPlot.Wpf, the model is built when the plot is loaded and laid out again when its size changes.
            Loaded += (sender, e) => InvalidatePlot();
            SizeChanged += (sender, e) => Render();
        }

        public ObservableCollection<Axis> Axes { get; } = new ObservableCollection<Axis>();

        public ObservableCollection<Series> Series { get; } = new ObservableCollection<Series>();

        protected override void UpdateModel()
        {
            ActualModel.Axes.Clear();
            foreach (var axis in Axes)
            {
                axis.SynchronizeProperties();
                ActualModel.Axes.Add(axis.InternalAxis);
            }
            ActualModel.Series.Clear();
            foreach (var series in Series)
            {
                series.SynchronizeProperties();
                ActualModel.Series.Add(series.InternalSeries);
            }
        }

        // The elements become logical children, so they inherit DataContext and find this plot.
        private void OnElementsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var item in e.OldItems ?? new object[0])
            {
                RemoveLogicalChild(item);
            }
            foreach (var item in e.NewItems ?? new object[0])
            {
                AddLogicalChild(item);
            }
        }
    }
}
