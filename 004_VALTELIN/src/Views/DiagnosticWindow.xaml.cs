/*
 * Builds a plain-text diagnostic report when the window is constructed and shows it in a text box,
 * so a user can copy it to the clipboard and send it. The report covers OS details read from the
 * registry and Environment, whether the process runs as an administrator, a write-and-delete probe
 * under the common application data folder, file listings of the Log and Config folders beneath
 * the same base path, and finally the caller-supplied message. The write probe and each folder
 * listing catch their own exceptions and write the message into the report, so one of those
 * failing does not stop the rest.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace VALTELIN.Views
{
    public partial class DiagnosticWindow : Window
    {
        /// <summary>
        /// Optional text from the caller, printed last under the error-information heading; it
        /// stays null when the constructor gets no argument.
        /// </summary>
        private readonly string _additionalMessage;

        public DiagnosticWindow(string additionalMessage = null)
        {
            // InitializeComponent must run before ShowDiagnostics, because the report is written
            // into DiagnosticTextBox, which exists only after the XAML is loaded.
            InitializeComponent();
            _additionalMessage = additionalMessage;
            ShowDiagnostics();
        }

        private void ShowDiagnostics()
        {
            StringBuilder sb = new StringBuilder();

            // Registry.GetValue returns the supplied default when the key exists but the value is
            // absent, so a missing value shows as an empty field.
            string getRegistryValue(string keyPath, string valueName)
            {
                return Registry.GetValue(keyPath, valueName, string.Empty).ToString();
            }

            string productname = getRegistryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            string release = getRegistryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId");
            string build = getRegistryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");

            sb.AppendLine("◆ 実行環境");
            // Bitness comes from Environment.Is64BitOperatingSystem rather than the registry, so a
            // 64-bit OS prints 64bit even when this process is 32-bit.
            sb.AppendLine($"OSプロダクト     : {productname} {(Environment.Is64BitOperatingSystem ? 64 : 32)}bit");
            sb.AppendLine($"OSリリース　　　 : {release}");
            sb.AppendLine($"OSビルド         : {build}");
            sb.AppendLine($"OS内部バージョン : {Environment.OSVersion.VersionString}");
            sb.AppendLine($"管理者権限       : {(IsAdministrator() ? "yes" : "no")}");
            sb.AppendLine($"実行ファイルパス : {Process.GetCurrentProcess().MainModule.FileName}");
            sb.AppendLine($"ディレクトリ     : {Environment.CurrentDirectory}");
            sb.AppendLine();

            // 書き込みテスト
            sb.AppendLine("◆ 書き込みテスト（ProgramData）");
            // Base path shared by the write probe and both folder listings, so all three checks
            // look at the same directory tree.
            string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lormetix Data Service", "VALTELIN");
            string testFilePath = Path.Combine(basePath, "Test", "diag_test.txt");

            try
            {
                // CreateDirectory does nothing if the Test folder already exists; the probe file
                // is deleted right after a successful write. If the delete throws, the success
                // line is already in the report and the failure lines follow it.
                Directory.CreateDirectory(Path.GetDirectoryName(testFilePath));
                File.WriteAllText(testFilePath, "test");
                sb.AppendLine($"ファイル書き込み成功: {testFilePath}");
                File.Delete(testFilePath);
            }
            catch (Exception ex)
            {
                sb.AppendLine("ファイル書き込み失敗");
                sb.AppendLine("例外 : " + ex.Message);
            }
            sb.AppendLine();

            // ログフォルダ一覧
            string logFolder = Path.Combine(basePath, "Log");
            if (Directory.Exists(logFolder))
            {
                sb.AppendLine($"◆ ログフォルダあり {logFolder}");
                try
                {
                    // Each line gives the file name, its size in bytes and its local last-write
                    // time; an error partway through keeps the lines already added and then
                    // appends the exception message.
                    foreach (string file in Directory.EnumerateFiles(logFolder))
                    {
                        var info = new FileInfo(file);
                        sb.AppendLine($"{info.Name} {info.Length}byte {info.LastWriteTime}");
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine("ファイル一覧取得失敗");
                    sb.AppendLine("例外 : " + ex.Message);
                }
            }
            else
            {
                sb.AppendLine("◆ ログフォルダなし");
            }
            sb.AppendLine();

            // 設定フォルダ一覧
            string configFolder = Path.Combine(basePath, "Config");
            if (Directory.Exists(configFolder))
            {
                sb.AppendLine($"◆ 設定フォルダあり {configFolder}");
                try
                {
                    foreach (string file in Directory.EnumerateFiles(configFolder))
                    {
                        var info = new FileInfo(file);
                        sb.AppendLine($"{info.Name} {info.Length}byte {info.LastWriteTime}");
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine("ファイル一覧取得失敗");
                    sb.AppendLine("例外 : " + ex.Message);
                }
            }
            else
            {
                sb.AppendLine("◆ 設定フォルダなし");
            }
            sb.AppendLine();

            // 追加メッセージ
            sb.AppendLine("◆ エラー情報");
            // Passing null to AppendLine writes only a line break, so a window opened without a
            // message ends with an empty section.
            sb.AppendLine(_additionalMessage);

            DiagnosticTextBox.Text = sb.ToString();
        }

        private bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Copies the whole report as it currently stands in the text box, then asks the user
            // to paste it into an email.
            Clipboard.SetText(DiagnosticTextBox.Text);
            MessageBox.Show("コピーしました。メールに貼り付けて送ってください。", "完了", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
