/*
 * Adds to the WPF Button only an IconKind dependency property of the MaterialDesign PackIconKind
 * type, with Down as the default; the class draws nothing itself, so a style or template must bind
 * to IconKind.
 */
using MaterialDesignThemes.Wpf;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace VALTELIN.Controls
{
    /// <summary>
    /// アイコン付きButton。
    /// </summary>
    public class IconButton : Button
    {
        /// <summary>
        /// アイコン依存関係プロパティ。
        /// </summary>
        public static readonly DependencyProperty IconKindProperty =
            DependencyProperty.Register("IconKind", typeof(PackIconKind), typeof(IconButton), new PropertyMetadata(PackIconKind.Down));

        /// <summary>
        /// アイコンの種類。
        /// </summary>
        [Description("表示するアイコンの種別。")]
        public PackIconKind IconKind
        {
            get { return (PackIconKind)GetValue(IconKindProperty); }
            set { SetValue(IconKindProperty, value); }
        }
    }
}
