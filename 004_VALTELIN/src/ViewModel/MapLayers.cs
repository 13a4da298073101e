using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Cache;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MapControl;
using VALTELIN.Settings;

namespace VALTELIN.ViewModel
{
    /// <summary>
    /// 地図レイヤーを提供します。
    /// </summary>
    public class MapLayers
    {
        /// <summary>
        /// 地図タイル画像の取得先（{z}: ズームレベル、{x}/{y}: タイル位置）
        /// </summary>
        public const string TileUriFormat = "https://tile.openstreetmap.org/{z}/{x}/{y}.png";

        /// <summary>
        /// 現在の地図レイヤー（タイル画像のキャッシュ有効期間は縮小図データのキャッシュ有効期間）
        /// </summary>
        public UIElement CurrentMapLayer { get; } = new MapTileLayer(TileUriFormat, AppSettings.UserPreference.MapTileImageCacheExpiration);
    }

    /// <summary>
    /// 地図の表示範囲のタイル画像（256ピクセル四方、Webメルカトル）を並べるレイヤーです。
    /// </summary>
    public class MapTileLayer : MapPanel
    {
        private const int TileSize = 256;
        private const int MaxZoomLevel = 19;

        private readonly string m_UriFormat;
        private readonly RequestCachePolicy m_CachePolicy;
        private readonly Dictionary<(int, int, int), Image> m_Tiles = new Dictionary<(int, int, int), Image>();
        private MapBase m_Map;

        public MapTileLayer(string uriFormat, TimeSpan cacheExpiration)
        {
            m_UriFormat = uriFormat;
            // キャッシュ済みのタイル画像は有効期間内であれば再取得しない
            m_CachePolicy = new HttpRequestCachePolicy(HttpCacheAgeControl.MaxAge, cacheExpiration);
            Loaded += (sender, e) =>
            {
                // 読み込みのたびに（タブの切り替えなど）ハンドラーを重ねないよう、地図への接続は一度だけ
                if (m_Map == null && (m_Map = ParentMap) != null)
                {
                    m_Map.ViewportChanged += (s, args) => UpdateTiles();
                    m_Map.SizeChanged += (s, args) => UpdateTiles();
                }
                UpdateTiles();
            };
        }

        /// <summary>
        /// 表示範囲に掛かるタイルを配置し、範囲外のタイルを取り除きます。
        /// </summary>
        private void UpdateTiles()
        {
            if (m_Map == null || m_Map.Center == null) return;

            int zoom = (int)Math.Max(0, Math.Min(MaxZoomLevel, Math.Round(m_Map.ZoomLevel)));
            int count = 1 << zoom;
            // 整数ズームレベルのタイルを表示中のズームレベルに合わせて拡大縮小する
            double scale = Math.Pow(2, m_Map.ZoomLevel - zoom);
            double tileViewSize = TileSize * scale;
            double centerX = (m_Map.Center.Longitude + 180) / 360 * count * TileSize;
            double latitude = Math.Max(-85.0511, Math.Min(85.0511, m_Map.Center.Latitude)) * Math.PI / 180;
            double centerY = (1 - Math.Log(Math.Tan(latitude) + 1 / Math.Cos(latitude)) / Math.PI) / 2 * count * TileSize;
            double halfWidth = m_Map.RenderSize.Width / 2 / scale;
            double halfHeight = m_Map.RenderSize.Height / 2 / scale;

            var visible = new HashSet<(int, int, int)>();
            for (int y = Math.Max(0, (int)Math.Floor((centerY - halfHeight) / TileSize)); y <= Math.Min(count - 1, (int)Math.Floor((centerY + halfHeight) / TileSize)); y++)
            {
                for (int x = (int)Math.Floor((centerX - halfWidth) / TileSize); x <= (int)Math.Floor((centerX + halfWidth) / TileSize); x++)
                {
                    var key = (zoom, x, y);
                    visible.Add(key);
                    if (!m_Tiles.TryGetValue(key, out var tile))
                    {
                        // 経度方向は地図が繰り返すので、取得するタイル位置は 0～count-1 に折り返す
                        var uri = m_UriFormat.Replace("{z}", zoom.ToString()).Replace("{x}", (((x % count) + count) % count).ToString()).Replace("{y}", y.ToString());
                        var image = new BitmapImage();
                        image.BeginInit();
                        image.UriSource = new Uri(uri);
                        image.UriCachePolicy = m_CachePolicy;
                        image.EndInit();
                        tile = new Image
                        {
                            Source = image,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            VerticalAlignment = VerticalAlignment.Top,
                        };
                        SetLocation(tile, new Location(
                            Math.Atan(Math.Sinh(Math.PI * (1 - 2.0 * y / count))) * 180 / Math.PI,
                            (double)x / count * 360 - 180));
                        m_Tiles.Add(key, tile);
                        Children.Add(tile);
                    }
                    tile.Width = tileViewSize;
                    tile.Height = tileViewSize;
                }
            }

            foreach (var key in m_Tiles.Keys.Where(key => !visible.Contains(key)).ToList())
            {
                Children.Remove(m_Tiles[key]);
                m_Tiles.Remove(key);
            }
        }
    }
}
