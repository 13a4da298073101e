namespace VALTELIN
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// SetZipPass.xaml の相互作用ロジック
    /// </summary>
    public partial class SetZipPass : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Gets or sets Password.
        /// 暗号化用パスワード.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether CancelFlag.
        /// キャンセルフラグ.
        /// </summary>
        public bool CancelFlag { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SetZipPass"/> class.
        /// </summary>
        public SetZipPass()
        {
            // 初期化メソッド
            InitializeComponent();

            // パスワードの初期化
            this.Password = string.Empty;
            // Escape is caught while tunneling, before the focused PasswordBox sees it.
            this.PreviewKeyDown += this.HandleEsc;
        }

        /// <summary>
        /// ESCキー処理.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">提示.</param>
        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            // Escape clears Password and sets CancelFlag to true, which matches the Cancel button
            // here.
            this.Password = string.Empty;

            // 選択せずにキャンセルしたときにウインドウを閉じる
            this.DialogResult = false;

            // キャンセルフラグを立てる
            this.CancelFlag = true;
            this.Close();
        }

        /// <summary>
        /// Formのロードイベント.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">イベント.</param>
        private void SetZipPassword_Loaded(object sender, RoutedEventArgs e)
        {
            // フォーカスをプロテクトのパスワード入力用の箇所に移す
            this.SetPassword.Focus();
        }

        /// <summary>
        /// OKボタンが押されたときのイベント.
        /// </summary>
        /// <param name="sender">senderパラメータ</param>
        /// <param name="e">Eventsパラメータ</param>
        private void OnSetClick(object sender, RoutedEventArgs e)
        {
            // OK is always enabled in this window, so an empty password can be returned with
            // CancelFlag false.
            this.Password = this.SetPassword.Password;
            this.CancelFlag = false;

            // OKを選択した後にウインドウを閉じる
            this.DialogResult = true;
        }

        /// <summary>
        /// 中止ボタンが押されたときのイベント.
        /// </summary>
        /// <param name="sender">senderパラメータ</param>
        /// <param name="e">Eventsパラメータ</param>
        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // 選択せずにキャンセルしたときにウインドウを閉じる
            this.DialogResult = false;

            // キャンセルフラグを立てる
            this.CancelFlag = true;
        }
    }
}
