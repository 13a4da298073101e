// Stand-in for XAML.MapControl (MapTileLayer, TileSource, TileImageLoader), which no package registry here serves.
// Being the map's renderer, this stand-in draws no tiles: MapTileLayer is an empty MapPanel that only keeps its
// TileSource, and TileImageLoader only keeps the cache lifetime it is given.
using System;

namespace MapControl
{
    public class MapTileLayer : MapPanel
    {
        public TileSource TileSource { get; set; }
    }

    public class TileSource
    {
        /// <summary>The tile address, with {z} for the zoom level and {x}/{y} for the tile position.</summary>
        public string UriFormat { get; set; }
    }

    public static class TileImageLoader
    {
        /// <summary>How long a loaded tile image stays cached.</summary>
        public static TimeSpan DefaultCacheExpiration { get; set; }
    }
}
