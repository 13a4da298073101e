/*
 * Adds a HeaderPadding dependency property, 4 on each side by default. Once the control has
 * loaded, the value is copied into the Padding of the MaterialDesign ColorZone named
 * PART_ColorZone in the control template.
 */
using MaterialDesignThemes.Wpf;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace VALTELIN.Controls
{
    /// <summary>
    /// グループボックスクラス。
    /// </summary>
    public class GroupBox : System.Windows.Controls.GroupBox
    {
        /// <summary>
        /// ヘッダーの内側の余白の依存関係プロパティ。
        /// </summary>
        public static readonly DependencyProperty HeaderPaddingProperty =
            DependencyProperty.Register("HeaderPadding", typeof(Thickness), typeof(GroupBox),
                new PropertyMetadata(new Thickness(4)));

        /// <summary>
        /// ヘッダーの内側の余白。
        /// </summary>
        [Description("ヘッダーの内側の余白。")]
        public Thickness HeaderPadding
        {
            get { return (Thickness)GetValue(HeaderPaddingProperty); }
            set { SetValue(HeaderPaddingProperty, value); }
        }

        /// <summary>
        /// コンストラクター。
        /// </summary>
        public GroupBox()
        {
            Loaded += GroupBox_Loaded;
        }

        /// <summary>
        /// イベント：ロード。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GroupBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Template parts exist only after the template is applied, which is why this runs on
            // Loaded. A template without that ColorZone is left alone, and a later change to
            // HeaderPadding is copied only on the next Loaded.
            if(!(Template.FindName("PART_ColorZone", this) is ColorZone color_zone))
            {
                return;
            }
            color_zone.Padding = HeaderPadding;
        }
    }
}
