namespace VALTELIN
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using VALTELIN.Settings;


    /// <summary>
    /// SelectSaveType.xaml の相互作用ロジック
    /// </summary>
    public partial class SelectSaveType : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Gets or sets パスワード.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets キャンセルフラグ.
        /// </summary>
        public bool CancelFlag { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SelectSaveType"/> class.
        /// コンストラクタ.
        /// </summary>
        public SelectSaveType()
        {
            // 初期化メソッド
            InitializeComponent();

            // パスワードの初期化
            this.Password = string.Empty;
            // PreviewKeyDown is tunneling, so Escape is handled here before the text box under
            // focus receives it.
            this.PreviewKeyDown += this.HandleEsc;
        }

        /// <summary>
        /// ESCキー処理.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">イベント.</param>
        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            // Escape clears any entered password, so a caller that reads Password after cancelling
            // gets an empty string.
            this.Password = string.Empty;

            // 選択せずにキャンセルしたときにウインドウを閉じる
            this.DialogResult = false;

            // キャンセルフラグを立てる
            this.CancelFlag = true;
            // Setting DialogResult already closes a modal dialog; Close is the close path when the
            // window was opened with Show.
            this.Close();
        }

        /// <summary>
        /// フォーム起動時のイベントハンドラ.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">イベント.</param>
        private void SelectSaveType_Loaded(object sender, RoutedEventArgs e)
        {
            // フォーカスをプロテクトのパスワード入力用の箇所に移す
            SetZipPassword.Focus();
        }

        /// <summary>
        /// パスワードの変更イベントハンドラ.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">イベント.</param>
        private void ZipPasswordChanged(object sender, RoutedEventArgs e)
        {
            // OK stays disabled while the box is empty, so Password is never empty after OK.
            if (SetZipPassword.Text != "")
            {
                // ボタンを有効表示
                this.Accept.IsEnabled = true;
                return;
            }

            // ボタンを無効表示
            this.Accept.IsEnabled = false;
        }


        /// <summary>
        /// OKボタンが押されたときのイベント.
        /// </summary>
        /// <param name="sender">senderパラメータ</param>
        /// <param name="e">Eventsパラメータ</param>
        private void OnSetClick(object sender, RoutedEventArgs e)
        {
            // Password is taken from a plain TextBox here, so what the user types is visible.
            this.Password = SetZipPassword.Text;

            // キャンセルフラグを折る
            this.CancelFlag = false;

            //選択してOKを選択した後にウインドウを閉じる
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

            // キャンセルフラグを折る
            this.CancelFlag = false;
        }
    }
}
