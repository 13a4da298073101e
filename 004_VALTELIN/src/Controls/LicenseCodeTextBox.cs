/*
 * A masked text box that moves keyboard focus away as soon as its mask is fully filled: to
 * NextFocusElement when one is set, otherwise to the next control in tab order. Its context menu
 * is removed when it is constructed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VALTELIN.Controls
{
    /// <summary>
    /// ライセンスコード入力用のテキストボックス。
    /// </summary>
    /// <remarks>
    /// マスク入力が完了したときに、NextFocusElementで指定されたコントロールへフォーカスを移動。
    /// ・ライセンスコード入力画面で有効
    /// ・コンテキストメニューは無効に変更
    /// </remarks>
    public class LicenseCodeTextBox : Xceed.Wpf.Toolkit.MaskedTextBox
    {
        /// <summary>
        /// 次のフォーカスを受け取るコントロールの依存関係プロパティ。
        /// </summary>
        public static readonly DependencyProperty NextFocusElementProperty =
            DependencyProperty.Register(nameof(NextFocusElement), typeof(FrameworkElement), typeof(LicenseCodeTextBox), new PropertyMetadata(null));

        public LicenseCodeTextBox()
            : base()
        {
            // マスクの未入力項目が、正常に入力フォーカスされない件の暫定対応。
            // ライセンス入力は右クリックメニューは不要のため、コンテキストメニューを破棄する。
            ContextMenu = null;
        }

        /// <summary>
        /// マスクが埋まったときにフォーカスを移動するコントロール。
        /// </summary>
        /// <remarks>
        /// 既定値(null)の場合は、タブインデックス順で次のコントロールへ移動します。
        /// </remarks>
        [Description("マスクが埋まったときにフォーカスを移動するコントロール。既定値(null)の場合は、タブインデックス順で次のコントロールへ移動します。")]
        public FrameworkElement NextFocusElement
        {
            get => (FrameworkElement)GetValue(NextFocusElementProperty);
            set => SetValue(NextFocusElementProperty, value);
        }

        /// <inheritdoc/>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            // Base handling runs first so that IsMaskCompleted reflects the new text.
            base.OnTextChanged(e);

            // 入力完了しているかどうかも判定
            if (!IsMaskCompleted)
            {
                // While the mask is incomplete, focus stays in this box.
                return;
            }

            // 設定がある場合
            var element = NextFocusElement;
            // The check repeats on every text change while the mask stays complete, so an edit
            // that keeps it complete moves focus again.
            if (element != null)
            {
                element.Focus();
                return;
            }

            // 設定がない場合
            var request = new TraversalRequest(FocusNavigationDirection.Next);
            // With no target set, MoveFocus with Next follows the tab order from this control.
            MoveFocus(request);
        }
    }
}
