using System.Windows.Input;

namespace VALTELIN.ViewModels
{
    /// <summary>
    /// Every command is a bare RoutedCommand with no gestures or text; the views bind the handlers
    /// and any key bindings.
    /// </summary>
    internal static class CustomCommands
    {
        /// <summary>
        /// Log in
        /// </summary>
        public static RoutedCommand LogIn { get; set; } = new RoutedCommand();

        /// <summary>
        /// Preference
        /// </summary>
        public static RoutedCommand Preference { get; set; } = new RoutedCommand();

        /// <summary>
        /// モット君動画Play領域を映像パターン1(左右)にする
        /// </summary>
        public static RoutedCommand VideoBoth { get; set; } = new RoutedCommand();

        /// <summary>
        /// モット君動画Play領域を映像パターン2(左カメラのみ)にする
        /// </summary>
        public static RoutedCommand VideoLeftOnly { get; set; } = new RoutedCommand();

        /// <summary>
        /// モット君動画Play領域を映像パターン3(右カメラのみ)にする
        /// </summary>
        public static RoutedCommand VideoRightOnly { get; set; } = new RoutedCommand();

        /// <summary>
        /// モット君動画Play領域を拡大する
        /// </summary>
        public static RoutedCommand VideoZoomIn { get; set; } = new RoutedCommand();

        /// <summary>
        /// モット君動画Play領域を縮小する
        /// </summary>
        public static RoutedCommand VideoZoomOut { get; set; } = new RoutedCommand();

        /// <summary>
        /// モット君動画Play領域をパン（移動操作）を有効/無効にする
        /// </summary>
        public static RoutedCommand VideoPan { get; set; } = new RoutedCommand();

        /// <summary>
        /// モット君動画Play領域を逆コマ送りする
        /// </summary>
        public static RoutedCommand PreviousFrame { get; set; } = new RoutedCommand();

        /// <summary>
        /// モット君動画Play領域を コマ送りする
        /// </summary>
        public static RoutedCommand NextFrame { get; set; } = new RoutedCommand();

        /// <summary>
        /// モット君動画Play領域を スロー再生する
        /// </summary>
        public static RoutedCommand Slow { get; set; } = new RoutedCommand();

        /// <summary>
        /// フィルター
        /// </summary>
        public static RoutedCommand Filter { get; set; } = new RoutedCommand();

        /// <summary>
        /// →
        /// </summary>
        public static RoutedCommand ScrollRight { get; set; } = new RoutedCommand();

        /// <summary>
        /// ←
        /// </summary>
        public static RoutedCommand ScrollLeft { get; set; } = new RoutedCommand();
    }
}
