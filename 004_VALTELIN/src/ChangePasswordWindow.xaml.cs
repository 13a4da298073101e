/*
 * Settings dialog with separate sections for the startup password, the G-event threshold, the
 * playback password and the save password. Each section's OK handler validates its inputs, writes
 * AppSettings, saves and closes with DialogResult true. Startup and save passwords are compared
 * and stored as hashes from UserPreference.GetHashedPassword. The playback password is stored
 * encrypted, taken either from the user's entry or from the value returned by online
 * authentication with a four-part license code. While that request runs, m_OnLineServer holds it
 * so the cancel button can stop it, and callers read IsPlayPasswordChanged after the dialog
 * closes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;
using VALTELIN.Common;
using VALTELIN.Common.Extensions;
using VALTELIN.Extensions;
using VALTELIN.Models;
using VALTELIN.Properties;
using VALTELIN.Settings;

namespace VALTELIN
{
    /// <summary>
    /// 設定画面
    /// </summary>
    public partial class ChangePasswordWindow : MetroWindow
    {
        /// <summary>
        /// Minimum length for new startup and save passwords: a 3-character entry is refused and a
        /// 4-character one is accepted.
        /// </summary>
        private const int MIN_PASSWORD_LEN = 4;

        /// <summary>
        /// Set only while PlayOK_Click awaits online authentication, so Button_Click_3 can cancel
        /// it; that method's finally block disposes it and resets it to null.
        /// </summary>
        private OnLineServer m_OnLineServer = null;

        /// <summary>
        /// True while the playback password is shown in the PlayPasswordText box instead of the
        /// masked PlayPassword box; whichever box is visible holds the value being edited.
        /// </summary>
        private bool isPlayPasswordVisible = false;
        /// <summary>
        /// Set only after a playback password change has been saved, for the caller to read once
        /// the dialog closes.
        /// </summary>
        public bool IsPlayPasswordChanged { get; private set; }

        public ChangePasswordWindow()
        {
            InitializeComponent();
            TraceUtil.OperationInfo(new StackTrace(true), "設定画面が開かれました。");

            // With no online authentication URL, the online option and the offline radio button
            // are hidden, leaving only the offline password entry, and that section's top margin
            // is set to zero to fill the freed space.
            if (string.IsNullOrEmpty(OnLineServer.UrlOfPlayOnLineAuthentication))
            {
                // オンライン認証非対応
                PlayOnLineAuthentication.Visibility = Visibility.Collapsed;
                PlayOffLineAuthenticationRadio.Visibility = Visibility.Collapsed;
                PlayAuthentication.Margin = new Thickness(PlayAuthentication.Margin.Left, 0, PlayAuthentication.Margin.Right, PlayAuthentication.Margin.Bottom);
            }
        }

        private void ChangePasswordWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Windows7の場合はWindow.BorderThinknessが適用されないため、TabControlに適用させる
            if ((Environment.OSVersion.Version.Major * 10 + Environment.OSVersion.Version.Minor) >= 62)   // Windows 7 >= 6.1, Windows 8 >= 6.2
            {
                this.CPTabControl.BorderThickness = new Thickness(3);
            }
            else
            {
                this.CPTabControl.BorderThickness = new Thickness(4);
            }
            // Shows the stored threshold with one decimal, e.g. 2 becomes "2.0"; Button_Click
            // parses this text back with the same current culture.
            ComboBoxGEvent.Text = AppSettings.FileInput.AnomalyAccelThreshold.ToString("0.0");
            CurrentPassword.Focus();
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            StackTrace stack = new StackTrace(true);
            TraceUtil.OperationInfo(stack, "起動パスワードの変更が要求されました。");

            // Stored passwords exist only as hashes, so the entry is hashed before comparing.
            string hashedOldPassword = UserPreference.GetHashedPassword(CurrentPassword.Password);
            string hashedCurrentPassword = AppSettings.UserPreference.HashedPassword;
            // An empty stored hash means no startup password has been set, so any current-password
            // entry is accepted; otherwise the two hashes must match.
            if (hashedCurrentPassword != "" && hashedOldPassword != hashedCurrentPassword)
            {
                TraceUtil.OperationInfo(stack, "入力された「現在のパスワード」が一致しません。");
                MessageBox.Show(this, "「現在のパスワード」が違います。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                CurrentPassword.Focus();
                return;
            }
            // Checks run in order (current password, new length, confirmation), and each failure
            // focuses the box at fault and returns before any setting changes.
            if (NewPassword.Password.Length < MIN_PASSWORD_LEN)
            {
                TraceUtil.OperationInfo(stack, "入力された「新しいパスワード」の長さが足りません。入力値の長さ：{0}\u3000必要な長さ：{1}", NewPassword.Password.Length, MIN_PASSWORD_LEN);
                MessageBox.Show(this, string.Format("「新しいパスワード」の長さは{0}文字以上必要です。", MIN_PASSWORD_LEN), "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                NewPassword.Focus();
                return;
            }
            if (NewPassword.Password != ConfirmPassword.Password)
            {
                TraceUtil.OperationInfo(stack, "入力された「新しいパスワード」が一致しません。");
                MessageBox.Show(this, "「新しいパスワード」が一致しません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                NewPassword.Focus();
                return;
            }
            // Only the hash of the new password is kept; AppSettings.Save then writes it to the
            // settings file.
            AppSettings.UserPreference.HashedPassword = UserPreference.GetHashedPassword(NewPassword.Password);

            if (!AppSettings.Save())
            {
                MessageBox.Show(this, "設定ファイルの保存に失敗しました。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            TraceUtil.OperationInfo(stack, "起動パスワードを変更しました。");
            MessageBox.Show(this, "パスワードを変更しました。", "情報", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult closes the modal dialog with a success result.
            this.DialogResult = true;
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            // Stops an online authentication that is still awaiting the server; the field is null
            // when none is running.
            m_OnLineServer?.Cancel();

            TraceUtil.OperationInfo(new StackTrace(true), "キャンセルされました。");
            this.DialogResult = false;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // An empty or non-numeric entry in the editable combo box is refused with a message,
            // and the text is parsed with the current culture.
            if (!double.TryParse(ComboBoxGEvent.Text, out var threshold))
            {
                this.ShowMessage(Messages.設定_Gイベントしきい値不正, image: MessageBoxImage.Error);
                ComboBoxGEvent.Focus();
                return;
            }
            AppSettings.FileInput.AnomalyAccelThreshold = threshold;
            // Logs the text as typed rather than the parsed number.
            TraceUtil.OperationInfo(new StackTrace(true), "Gイベントのしきい値を設定しました。{0}G", ComboBoxGEvent.Text);

            MessageBox.Show(this, "設定を変更しました。", "情報", MessageBoxButton.OK, MessageBoxImage.Information);
            this.DialogResult = true;
        }

        private void PlayPasswordViewToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (isPlayPasswordVisible) // 表示中 ---> マスク
            {
                // Leaving visible mode copies the plain-text entry back into the PasswordBox, so
                // edits made while the password was visible are kept.
                PlayPassword.Password = PlayPasswordText.Text;
                PlayPassword.Visibility = Visibility.Visible;
                PlayPasswordText.Visibility = Visibility.Collapsed;
                PlayPasswordViewToggleButton.ToolTip = "パスワードを表示する";
                PlayPasswordViewToggleButtonIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.EyeOff; // アイコンを目を隠した状態へ変更

                PlayPassword.Focus();
            }
            else // マスク ---> 表示中
            {
                // Entering visible mode copies the masked value into the text box before swapping
                // which of the two is shown.
                PlayPasswordText.Text = PlayPassword.Password;
                PlayPassword.Visibility = Visibility.Collapsed;
                PlayPasswordText.Visibility = Visibility.Visible;
                PlayPasswordViewToggleButton.ToolTip = "パスワードを隠す";
                PlayPasswordViewToggleButtonIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Eye; // アイコンを目玉に変更

                // Puts the caret after the last character so typing continues at the end.
                PlayPasswordText.Select(PlayPasswordText.Text.Length, 0);
                PlayPasswordText.Focus();
            }

            isPlayPasswordVisible = !isPlayPasswordVisible;
        }

        /// <summary>
        /// Both branches set a message and fall through to a single Save call;
        /// IsPlayPasswordChanged and DialogResult are set only when that save succeeds. After the
        /// await, execution resumes on the UI thread, so controls are updated directly.
        /// </summary>
        private async void PlayOK_Click(object sender, RoutedEventArgs e)
        {
            string message = null;
            StackTrace stack = new StackTrace(true);

            if (PlayOnLineAuthenticationRadio.IsChecked ?? false)
            {
                // オンライン認証

                TraceUtil.OperationInfo(stack, "ビデオ再生のオンライン認証を行います…");

                try
                {
                    // The button stays disabled while the request is in flight, so a second click
                    // cannot start another authentication; the finally block enables it again.
                    this.PlayOK.IsEnabled = false;
                    // The four license-code boxes are joined without separators, e.g. "AB12",
                    // "CD34", "EF56" and "GH78" give "AB12CD34EF56GH78".
                    string strLicenseCode = PlayLicenseCode1.Text +
                        PlayLicenseCode2.Text +
                        PlayLicenseCode3.Text +
                        PlayLicenseCode4.Text;

                    this.Cursor = Cursors.Wait;

                    // Stored in the field before the await so the cancel button can reach it.
                    m_OnLineServer = new OnLineServer();
                    string password = await m_OnLineServer.AuthenticateAsync(strLicenseCode);

                    // The password returned by the server is stored encrypted, in the same setting
                    // the offline branch writes.
                    AppSettings.UserPreference.EncryptedPasswordVideo = UserPreference.EncryptPassword(password);

                    TraceUtil.OperationInfo(stack, "オンライン認証が完了しました。");
                    message = Messages.設定_オンライン認証完了;
                }
                catch (Exception ex)
                {
                    TraceUtil.OperationInfo(stack, "オンライン認証に失敗しました。{0}", ex.Message);
                    this.ShowMessage(ex.Message, image: MessageBoxImage.Error);

                    // ライセンスコード未入力や不一致の場合は、入力にフォーカスを当てる
                    if (ex.IsMatchKey(OnLineServerExceptionKind.LicenseCodeLengthMismatch) ||
                        ex.IsMatchKey(OnLineServerExceptionKind.AuthenticationFailure))
                    {
                        PlayLicenseCode1.Focus();
                    }

                    // Returns without saving; the finally block still disposes the server object
                    // and restores the cursor and the button.
                    return;
                }
                finally
                {
                    m_OnLineServer?.Dispose();
                    m_OnLineServer = null;

                    this.Cursor = null;
                    this.PlayOK.IsEnabled = true;
                }
            }
            else
            {
                // オフライン認証

                TraceUtil.OperationInfo(stack, "再生用パスワードの変更が要求されました。");

                #region 入力チェック

                // While the plain-text box is visible, PlayPassword may hold an older value, so
                // the visible text is copied in before validation.
                if (this.isPlayPasswordVisible)
                {
                    PlayPassword.Password = PlayPasswordText.Text;
                }
                // An empty entry is refused with a message naming the playback password, and focus
                // returns to the box.
                if (!ValidatePassword(PlayPassword, PlayPassword, "再生用"))
                {
                    TraceUtil.OperationInfo(stack, "「再生用パスワード」が未入力または一致しません。");
                    return;
                }

                #endregion

                #region 変更チェック

                // Stored encrypted rather than hashed, unlike the startup and save passwords.
                AppSettings.UserPreference.EncryptedPasswordVideo = UserPreference.EncryptPassword(PlayPassword.Password);

                TraceUtil.OperationInfo(stack, "再生用パスワードを変更しました。");
                message = Messages.設定_パスワード変更完了;

                #endregion
            }

            // Save shows its own error message on failure, and the dialog then stays open with
            // IsPlayPasswordChanged still false.
            if (!Save())
            {
                return;
            }

            IsPlayPasswordChanged = true;
            this.ShowMessage(message, image: MessageBoxImage.Information);
            this.DialogResult = true;
        }

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            StackTrace stack = new StackTrace(true);
            TraceUtil.OperationInfo(stack, "保存用パスワードの変更が要求されました。");

            string hashedOldPassword = UserPreference.GetHashedPassword(SaveWmvPassword.Password);
            string hashedCurrentPassword = AppSettings.UserPreference.HashedPasswordWmv;
            // An empty stored save-password hash is replaced by the hash of a fixed default word,
            // so until a save password is set, the current-password box must hold that word.
            if (hashedCurrentPassword == "")
            {
                hashedCurrentPassword = UserPreference.GetHashedPassword("password");
            }
            if (hashedCurrentPassword != "" && hashedOldPassword != hashedCurrentPassword)
            {
                TraceUtil.OperationInfo(stack, "入力された「現在の保存用パスワード」が一致しません。");
                MessageBox.Show(this, "「現在のパスワード」が違います。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                SaveWmvPassword.Focus();
                return;
            }
            if (SaveWmvNewPassword.Password.Length < MIN_PASSWORD_LEN)
            {
                TraceUtil.OperationInfo(stack, "入力された保存用パスワードの長さが足りません。入力値の長さ：{0}\u3000必要な長さ：{1}", SaveWmvNewPassword.Password.Length, MIN_PASSWORD_LEN);
                MessageBox.Show(this, string.Format("「新しいパスワード」の長さは{0}文字以上必要です。", MIN_PASSWORD_LEN), "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                SaveWmvNewPassword.Focus();
                return;
            }
            if (SaveWmvNewPassword.Password != SaveWmvConfirmPassword.Password)
            {
                TraceUtil.OperationInfo(stack, "「新しい保存用パスワード」が一致しません。");
                MessageBox.Show(this, "「新しいパスワード」が一致しません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                SaveWmvNewPassword.Focus();
                return;
            }
            // The same hash goes into both the export settings and the user preferences.
            AppSettings.FileExport.SavePassword = AppSettings.UserPreference.HashedPasswordWmv = UserPreference.GetHashedPassword(SaveWmvNewPassword.Password);

            if (!AppSettings.Save())
            {
                MessageBox.Show(this, "設定ファイルの保存に失敗しました。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            TraceUtil.OperationInfo(stack, "保存用パスワードを変更しました。");
            MessageBox.Show(this, "パスワードを変更しました。", "情報", MessageBoxButton.OK, MessageBoxImage.Information);
            this.DialogResult = true;
        }

        private void Button_Click_5(object sender, RoutedEventArgs e)
        {
            TraceUtil.OperationInfo(new StackTrace(true), "キャンセルしました。");
            this.DialogResult = false;
        }

        /// <summary>
        /// Compares the entry (hashed first when isHashed is true) with settingPassword. On a
        /// mismatch it shows a message built from passwordUse, focuses the box and returns false.
        /// </summary>
        private bool ValidateCurrentPassword(PasswordBox currentPassword, string settingPassword, bool isHashed, string passwordUse = null)
        {
            var result = true;
            string message = null;
            var inputPassword = isHashed ? UserPreference.GetHashedPassword(currentPassword.Password) : currentPassword.Password;

            if (inputPassword != settingPassword)
            {
                message = string.Format(Messages.設定_現在パスワード不一致, passwordUse);
            }

            if (message != null)
            {
                this.ShowMessage(message, image: MessageBoxImage.Error);
                currentPassword.Focus();
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Shows at most one message and then returns false: the required-password message for an
        /// empty entry, otherwise the mismatch message when the two boxes differ. In either case
        /// passwordUse fills in the label.
        /// </summary>
        private bool ValidatePassword(PasswordBox password, PasswordBox confirmPassword, string passwordUse = null)
        {
            var result = true;
            string message = null;

            if (password.Password == string.Empty)
            {
                message = string.Format(Messages.設定_パスワード必須, passwordUse);
            }
            else if (password.Password != confirmPassword.Password)
            {
                message = string.Format(Messages.設定_パスワード不一致, passwordUse);
            }

            if (message != null)
            {
                this.ShowMessage(message, image: MessageBoxImage.Error);
                password.Focus();
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Wraps AppSettings.Save so that callers need only check the result; the error message is
        /// shown here.
        /// </summary>
        private bool Save()
        {
            var result = AppSettings.Save();
            if (!result) this.ShowMessage(Messages.設定_ファイル保存失敗, image: MessageBoxImage.Error);
            return result;
        }

        /// <summary>
        /// 画面タブヘッダーテキストのパスジオメトリを作成します。
        /// </summary>
        /// <param name="text">テキスト文字列。</param>
        /// <param name="isMainWindowTab">メインウィンドウのタブならtrue。</param>
        [Conditional("DEBUG")]
        private void CreateTextPath(string text, bool isMainWindowTab = false)
        {
            // Builds path data for the tab header text from its glyph outlines. Because of the
            // Conditional attribute, calls to this method remain only in builds that define DEBUG.
            var fontsizeConverter = new FontSizeConverter();
            // "11pt" converts to device-independent units at 96 per inch: 11 × 96 / 72 ≈ 14.67.
            var fontSize = (double)fontsizeConverter.ConvertFromString("11pt");

            var text_ = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(isMainWindowTab ? "Meiryo Semibold" : "Yu Gothic UI Semibold"),
                fontSize,
                Brushes.Black,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            var tabHeight = isMainWindowTab ? 100 : 114; // = MainWindow.xaml - TabItem::Height
            // Centres the text horizontally: with tabHeight 100 and text 40 units wide, x = 50 −
            // 20 = 30, and y is 1.
            var textGeometry = text_.BuildGeometry(new Point(tabHeight / 2 - (text_.WidthIncludingTrailingWhitespace / 2), 1));
            var geometryPathBuilder = new System.Text.StringBuilder();
            void AppendGeometryPath(Geometry geometry)
            {
                // Groups are walked depth-first so nested glyph outlines are appended in order;
                // geometries other than PathGeometry add nothing.
                if (geometry is GeometryGroup g)
                {
                    foreach (var child in g.Children)
                    {
                        AppendGeometryPath(child);
                    }
                    return;
                }

                if (geometry is PathGeometry p)
                {
                    // Separates successive figures with a single space.
                    if (geometryPathBuilder.Length > 0)
                    {
                        geometryPathBuilder.Append(' ');
                    }
                    geometryPathBuilder.Append(p.ToString().Substring(2));
                }
            }

            AppendGeometryPath(textGeometry);
        }
    }
}
