// Stand-in for XAML.MapControl (MapPanel, MapBase, Map), which no package registry here serves.
// MapBase is a MapPanel holding the view (Center, ZoomLevel, MapLayer); a MapPanel places each child that has an
// attached Location at that position of its parent map (Web Mercator, 256-pixel tiles) and stretches the others
// over the map. The map itself draws nothing, and neither does the MapTileLayer the application sets as its MapLayer:
// this stand-in shows no tiles.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MapControl
{
    public class MapPanel : Panel
    {
        public static readonly DependencyProperty LocationProperty =
            DependencyProperty.RegisterAttached("Location", typeof(Location), typeof(MapPanel),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsParentArrange));

        private MapBase m_ParentMap;

        public MapPanel()
        {
            // A panel inside a map is arranged again when the map's view changes.
            Loaded += (sender, e) =>
            {
                m_ParentMap = this is MapBase ? null : ParentMap;
                if (m_ParentMap != null)
                {
                    m_ParentMap.ViewportChanged += OnParentViewportChanged;
                }
            };
            Unloaded += (sender, e) =>
            {
                if (m_ParentMap != null)
                {
                    m_ParentMap.ViewportChanged -= OnParentViewportChanged;
                }
            };
        }

        private void OnParentViewportChanged(object sender, EventArgs e) => InvalidateArrange();

        public static Location GetLocation(FrameworkElement element) => (Location)element.GetValue(LocationProperty);

        public static void SetLocation(FrameworkElement element, Location value) => element.SetValue(LocationProperty, value);

        /// <summary>The map this panel belongs to: itself or the nearest MapBase above it.</summary>
        internal MapBase ParentMap
        {
            get
            {
                DependencyObject element = this;
                while (element != null && !(element is MapBase))
                {
                    element = VisualTreeHelper.GetParent(element);
                }
                return (MapBase)element;
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement child in Children)
            {
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            }
            return new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var map = ParentMap;
            foreach (UIElement child in Children)
            {
                var element = child as FrameworkElement;
                var location = element != null ? GetLocation(element) : null;
                if (location == null || map == null)
                {
                    child.Arrange(new Rect(finalSize));
                    continue;
                }
                var position = map.LocationToView(location);
                var size = child.DesiredSize;
                var x = element.HorizontalAlignment == HorizontalAlignment.Left ? position.X
                    : element.HorizontalAlignment == HorizontalAlignment.Right ? position.X - size.Width
                    : position.X - size.Width / 2;
                var y = element.VerticalAlignment == VerticalAlignment.Top ? position.Y
                    : element.VerticalAlignment == VerticalAlignment.Bottom ? position.Y - size.Height
                    : position.Y - size.Height / 2;
                child.Arrange(new Rect(new Point(x, y), size));
            }
            return finalSize;
        }
    }

    public class MapBase : MapPanel
    {
        public static readonly DependencyProperty MapLayerProperty =
            DependencyProperty.Register(nameof(MapLayer), typeof(UIElement), typeof(MapBase),
                new PropertyMetadata(null, (d, e) => ((MapBase)d).OnMapLayerChanged((UIElement)e.OldValue, (UIElement)e.NewValue)));

        public static readonly DependencyProperty CenterProperty =
            DependencyProperty.Register(nameof(Center), typeof(Location), typeof(MapBase),
                new FrameworkPropertyMetadata(new Location(0, 0), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((MapBase)d).OnViewportChanged()));

        public static readonly DependencyProperty TargetCenterProperty =
            DependencyProperty.Register(nameof(TargetCenter), typeof(Location), typeof(MapBase),
                new FrameworkPropertyMetadata(new Location(0, 0), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((MapBase)d).Center = (Location)e.NewValue));

        public static readonly DependencyProperty ZoomLevelProperty =
            DependencyProperty.Register(nameof(ZoomLevel), typeof(double), typeof(MapBase),
                new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((MapBase)d).OnViewportChanged()));

        public MapBase()
        {
            ClipToBounds = true;
            Background = Brushes.Transparent;
        }

        /// <summary>Raised when Center or ZoomLevel changes.</summary>
        internal event EventHandler ViewportChanged;

        /// <summary>The base layer (e.g. map tiles), kept as the first child.</summary>
        public UIElement MapLayer
        {
            get => (UIElement)GetValue(MapLayerProperty);
            set => SetValue(MapLayerProperty, value);
        }

        public Location Center
        {
            get => (Location)GetValue(CenterProperty);
            set => SetValue(CenterProperty, value);
        }

        /// <summary>Where the view moves to; this stand-in moves there at once, without animation.</summary>
        public Location TargetCenter
        {
            get => (Location)GetValue(TargetCenterProperty);
            set => SetValue(TargetCenterProperty, value);
        }

        public double ZoomLevel
        {
            get => (double)GetValue(ZoomLevelProperty);
            set => SetValue(ZoomLevelProperty, value);
        }

        /// <summary>Position of a location in this map's view, in pixels.</summary>
        internal Point LocationToView(Location location)
        {
            var point = Project(location);
            var center = Project(Center ?? new Location(0, 0));
            return new Point(point.X - center.X + RenderSize.Width / 2, point.Y - center.Y + RenderSize.Height / 2);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            base.MeasureOverride(availableSize);
            return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
                double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
        }

        // Web Mercator: the world is 256 * 2^ZoomLevel pixels square.
        private Point Project(Location location)
        {
            var size = 256 * Math.Pow(2, ZoomLevel);
            var latitude = Math.Max(-85.0511, Math.Min(85.0511, location.Latitude)) * Math.PI / 180;
            var x = (location.Longitude + 180) / 360 * size;
            var y = (1 - Math.Log(Math.Tan(latitude) + 1 / Math.Cos(latitude)) / Math.PI) / 2 * size;
            return new Point(x, y);
        }

        private void OnMapLayerChanged(UIElement oldLayer, UIElement newLayer)
        {
            if (oldLayer != null)
            {
                Children.Remove(oldLayer);
            }
            if (newLayer != null)
            {
                Children.Insert(0, newLayer);
            }
        }

        private void OnViewportChanged()
        {
            InvalidateArrange();
            ViewportChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Map : MapBase
    {
    }
}
