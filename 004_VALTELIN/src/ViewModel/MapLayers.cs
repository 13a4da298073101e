using System.Windows;
using MapControl;

namespace VALTELIN.ViewModel
{
    /// <summary>
    /// 地図レイヤーを提供します。
    /// </summary>
    public class MapLayers
    {
        /// <summary>
        /// 現在の地図レイヤー（OpenStreetMapのタイル画像、{z}: ズームレベル、{x}/{y}: タイル位置）
        /// </summary>
        public UIElement CurrentMapLayer { get; } = new MapTileLayer
        {
            TileSource = new TileSource { UriFormat = "https://tile.openstreetmap.org/{z}/{x}/{y}.png" },
        };
    }
}
