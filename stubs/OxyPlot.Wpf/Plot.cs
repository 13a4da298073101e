// Stand-in for OxyPlot.Wpf (PlotBase, Plot), which no package registry here serves in a version that fits
// OxyPlot.Core 2.2.0. Plot keeps an OxyPlot.Core PlotModel (ActualModel) built from its Axes and Series elements
// and updates it on InvalidatePlot; it renders nothing, so ActualModel.PlotArea stays empty.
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
        }

        /// <summary>Brings ActualModel in step with the elements.</summary>
        protected virtual void UpdateModel()
        {
        }
    }

    [ContentProperty(nameof(Series))]
    public class Plot : PlotBase
    {
        public Plot()
        {
            Axes.CollectionChanged += OnElementsChanged;
            Series.CollectionChanged += OnElementsChanged;
            // As in OxyPlot.Wpf, the model is built when the plot is loaded.
            Loaded += (sender, e) => InvalidatePlot();
        }

        public ObservableCollection<Axis> Axes { get; } = new ObservableCollection<Axis>();

        public ObservableCollection<Series> Series { get; } = new ObservableCollection<Series>();

        public string Title { get; set; }

        protected override void UpdateModel()
        {
            ActualModel.Title = Title;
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
