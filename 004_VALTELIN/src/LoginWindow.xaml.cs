/*
 * Checks an entered password by hashing it with UserPreference.GetHashedPassword and comparing the
 * result to the hash stored in AppSettings.UserPreference.HashedPassword. A match closes the
 * dialog with DialogResult true. A mismatch shows an error, clears the box and keeps the window
 * open for another try, and each step is traced.
 */
namespace VALTELIN
{
    using System.Diagnostics;
    using System.Windows;
    using VALTELIN.Common;
    using VALTELIN.Extensions;
    using VALTELIN.Settings;

    /// <summary>
    /// LoginWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class LoginWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LoginWindow"/> class.
        /// </summary>
        public LoginWindow()
        {
            // 初期化メソッド
            InitializeComponent();
        }

        /// <summary>
        /// ログインボタンが押されたとき.
        /// </summary>
        /// <param name="sender">senderパラメータ</param>
        /// <param name="e">Eventsパラメータ</param>
        private void OnLoginClick(object sender, RoutedEventArgs e)
        {
            // One stack trace taken here is passed to every trace call below, so they all record
            // the same call site.
            var stackTrace = new StackTrace(true);
            string hashedPasswordSaved = AppSettings.UserPreference.HashedPassword;
            string hashedPasswordEntered = UserPreference.GetHashedPassword(this.LoginPassword.Password);
            TraceUtil.OperationInfo(stackTrace, "パスワードが入力されました。");

            // Only the two hash strings are compared; the typed plain password is used nowhere but
            // as input to the hash.
            if (hashedPasswordEntered != hashedPasswordSaved)
            {
                // ハッシュ化したパスワードが一致しない場合は画面にパスワードエラーを表示して
                // パスワードだけ消してログイン画面に残る
                TraceUtil.OperationInfo(stackTrace, "パスワードが一致しません。");
                this.ShowMessage("パスワードが違います。", null, MessageBoxImage.Hand);
                // Clearing and refocusing leaves an empty box ready for a fresh attempt, and the
                // return leaves DialogResult unset so the window stays open.
                this.LoginPassword.Clear();
                this.LoginPassword.Focus();
                return;
            }
            else
            {
                // ハッシュ化したパスワードが一致した場合は画面を閉じる
                TraceUtil.OperationInfo(stackTrace, "ログイン認証に成功しました。");
                // Setting DialogResult closes the window and makes the caller's ShowDialog return
                // true.
                this.DialogResult = true;
            }
        }
    }
}
