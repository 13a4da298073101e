/*
 * Collects a license key in four text boxes and accepts it only if
 * CheckPID.CustomCheckPID.ValidateAsInstallationKey approves the boxes joined with hyphens. Each
 * box's TextChanged handler re-evaluates whether OK may be enabled. Once a box holds exactly 4
 * characters, its handler moves focus forward, so typing flows from box 1 through box 4 and then
 * to OK. A valid key closes the dialog with DialogResult true, an invalid one shows an error and
 * keeps the window open, and Cancel closes with false.
 */
namespace VALTELIN
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for LicenseWindow.xaml
    /// </summary>
    public partial class LicenseWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseWindow"/> class.
        /// </summary>
        public LicenseWindow()
        {
            // 初期化メソッド
            InitializeComponent();

            // 画面起動時にlicenseキー(最初)にフォーカス
            this.textBoxKey1.Focus();
        }

        /// <summary>
        /// キー入力画面OKボタンクリック(キー入力チェック)
        /// </summary>
        /// <param name="sender">senderパラメータ</param>
        /// <param name="e">Eventsパラメータ</param>
        private void buttonEnter_Click(object sender, RoutedEventArgs e)
        {
          // The parts are joined in box order with hyphens, so parts aaaa, bbbb, cccc and dddd are
          // validated as aaaa-bbbb-cccc-dddd. When OK is clicked while enabled, each part holds
          // exactly 4 characters, giving a 19-character string. On failure the typed text stays in
          // the boxes so it can be corrected.
          if (CheckPID.CustomCheckPID.ValidateAsInstallationKey(this.textBoxKey1.Text + "-" + this.textBoxKey2.Text + "-" + this.textBoxKey3.Text + "-" + this.textBoxKey4.Text))
            {
                // 入力したキーで暗号チェックを行いOKなら画面を閉じる
                this.DialogResult = true;
            }
            else
            {
                // 画面の入力キーから生成したキーと実際のキーが一致しない場合はエラー表示する
                MessageBox.Show(this, "無効なライセンスキーです。", "エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// キー入力画面キャンセルボタンクリック
        /// </summary>
        /// <param name="sender">senderパラメータ</param>
        /// <param name="e">Eventsパラメータ</param>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // ウインドウを閉じる
            this.DialogResult = false;
        }

        /// <summary>
        /// キー入力画面のキー1に変更があったときのイベント
        /// </summary>
        /// <param name="sender">senderパラメータ</param>
        /// <param name="e">Eventsパラメータ</param>
        private void textBoxKey1_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The cast assumes this handler is attached only to a TextBox; sender is the box whose
            // text just changed.
            TextBox tb = (TextBox)sender;

            // キー入力画面OKボタン有効チェック
            this.UpdateButtonKeyEnter();

            // キー1に入力文字が4文字入力された場合はフォーカスを次のキーに移動
            if (tb.Text.Length == 4)
            {
                // Focus moves only when the length is exactly 4, so deleting back below 4 or
                // pasting a longer text leaves focus where it is.
                this.textBoxKey2.Focus();
            }
        }

        /// <summary>
        /// キー入力画面のキー2に変更があったときのイベント
        /// </summary>
        /// <param name="sender">senderパラメータ</param>
        /// <param name="e">Eventsパラメータ</param>
        private void textBoxKey2_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same pattern as box 1: refresh the OK state, then advance focus when the box is
            // full.
            TextBox tb = (TextBox)sender;

            // キー入力画面OKボタン有効チェック
            this.UpdateButtonKeyEnter();

            // キー2に入力文字が4文字入力された場合はフォーカスを次のキーに移動
            if (tb.Text.Length == 4)
            {
                // Reaching exactly 4 characters hands focus to the third box.
                this.textBoxKey3.Focus();
            }
        }

        /// <summary>
        /// キー入力画面のキー3に変更があったときのイベント
        /// </summary>
        /// <param name="sender">senderパラメータ</param>
        /// <param name="e">Eventsパラメータ</param>
        private void textBoxKey3_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same pattern again, for the third of the four parts.
            TextBox tb = (TextBox)sender;

            // キー入力画面OKボタン有効チェック
            this.UpdateButtonKeyEnter();

            // キー3に入力文字が4文字入力された場合はフォーカスを次のキーに移動
            if (tb.Text.Length == 4)
            {
                // Reaching exactly 4 characters hands focus to the last box.
                this.textBoxKey4.Focus();
            }
        }

        /// <summary>
        /// キー入力画面のキー4に変更があったときのイベント
        /// </summary>
        /// <param name="sender">senderパラメータ</param>
        /// <param name="e">Eventsパラメータ</param>
        private void textBoxKey4_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The last box follows the same steps, except that focus goes to OK instead of another
            // box.
            TextBox tb = (TextBox)sender;

            //キー入力画面OKボタン有効チェック
            this.UpdateButtonKeyEnter();

            // キー4に入力文字が4文字入力された場合はフォーカスを決定ボタンに移動
            if (tb.Text.Length == 4)
            {
                // With OK focused, the focused button can be activated from the keyboard right
                // after the last character is typed.
                this.buttonEnter.Focus();
            }
        }

        /// <summary>
        /// キー入力画面のキー入力チェック
        /// </summary>
        private void UpdateButtonKeyEnter()
        {
            // OK is enabled only when all four boxes hold exactly 4 characters; lengths 4,4,4,3 or
            // 4,4,4,5 both disable it. Every box's handler calls this, so the button stays in step
            // with edits in any box, including clearing an earlier one.
            if (textBoxKey1.Text.Length == 4 &&
                textBoxKey2.Text.Length == 4 &&
                textBoxKey3.Text.Length == 4 &&
                textBoxKey4.Text.Length == 4)
            {
                // 各キー1～キー4の入力文字が4文字だったらOKボタンを有効にする
                this.buttonEnter.IsEnabled = true;
            }
            else
            {
                // キー1～キー4のいずれかの入力文字が4文字でなければ無効にする
                this.buttonEnter.IsEnabled = false;
            }
        }
    }
}
