/*
 * Drives the report-creation dialog. The create command either fetches a password from the report
 * server, builds the report and uploads it, or builds the report locally and opens Explorer on it.
 * Status does double duty: it holds the progress text and is non-null only while work is running,
 * so the cancel command uses it to choose between cancelling and closing. Success sets IsOk to
 * true and closes the dialog. A cancellation also closes the dialog, while any other failure is
 * traced and shown and leaves the dialog open.
 */
using VALTELIN.Common;
using VALTELIN.Common.Extensions;
using VALTELIN.Models;
using VALTELIN.Properties;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;


namespace VALTELIN.ViewModels
{
    /// <summary>
    /// 運転挙動解析レポート作成ウィンドウ用のViewModelです。
    /// </summary>
    public class BehaviorReportViewModel : ReactivePropertyViewModelBase
    {
        /// <summary>
        /// レポートサーバです。
        /// </summary>
        private ReportServer reportServer;

        /// <summary>
        /// レポート作成に使用するクラスです。
        /// </summary>
        private Help help;

        /// <summary>
        /// レポートの作成
        /// </summary>
        public ReactivePropertySlim<bool?> IsOk { get; }

        /// <summary>
        /// 進捗メッセージ
        /// </summary>
        public ReactivePropertySlim<string> Status { get; }

        /// <summary>
        /// レポートをアップロードするかどうか
        /// </summary>
        public ReactivePropertySlim<bool> IsSendReport { get; }

        /// <summary>
        /// モット君運転挙動解析レポートを作成 Command
        /// </summary>
        public AsyncReactiveCommand CreateReportFileCommand { get; }
        /// <summary>
        /// キャンセルCommand
        /// </summary>
        public AsyncReactiveCommand CancelCommand { get; }

        /// <summary>
        /// ViewModelの初期化
        /// </summary>
        public BehaviorReportViewModel()
        {
            this.IsOk = new ReactivePropertySlim<bool?>().AddTo(this.m_DisposableProperties);
            this.Status = new ReactivePropertySlim<string>().AddTo(this.m_DisposableProperties);
            // Defaults to true, so uploading is the chosen path unless the user turns it off.
            this.IsSendReport = new ReactivePropertySlim<bool>(true);

            this.reportServer = new ReportServer();
            this.help = new Help();

            this.CreateReportFileCommand = new AsyncReactiveCommand().AddTo(this.m_DisposableProperties);
            // An AsyncReactiveCommand reports itself as not executable while its async handler
            // runs, so a second click cannot start a second report.
            this.CreateReportFileCommand.Subscribe(this.CreateReportFileCommandExecutedAsync);

            this.CancelCommand = new AsyncReactiveCommand().AddTo(this.m_DisposableProperties);
            this.CancelCommand.Subscribe(this.CancelCommandExecutedAsync);
        }

        /// <summary>
        /// レポートファイルを作成します。
        /// </summary>
        public async Task CreateReportFileCommandExecutedAsync()
        {
            try
            {
                // The wait cursor overrides every window's cursor until the finally block resets
                // it, whichever path the method leaves by.
                Mouse.OverrideCursor = Cursors.Wait;

                if (this.IsSendReport.Value)
                {
                    this.Status.Value = "レポート作成の準備中です…";

                    // The server-supplied password is then handed to report creation, so the two
                    // calls must stay in this order.
                    var password = await this.reportServer.GetPasswordAsync();

                    this.Status.Value = "レポートファイルを作成中です。少し時間がかかります。そのままお待ちください…";
                    var reportPath = await this.help.CreateReportFileAsync(password);

                    this.Status.Value = "レポートファイルを送信中です…";
                    // The returned id is shown to the user in the completion message.
                    var reportId = await this.reportServer.AddReportAsync(reportPath);
                    this.Status.Value = "処理が完了しました";
                    Message.ShowMessage(string.Format(Messages.動作レポート_アップロード完了, reportId));
                }
                else
                {
                    this.Status.Value = "レポートファイルを作成中です。少し時間がかかります。そのままお待ちください…";
                    // Without upload, no server call is made and the file is created with a fixed
                    // password.
                    var reportPath = await this.help.CreateReportFileAsync(@"REPORT_PASSWORD_PLACEHOLDER");
                    this.Status.Value = "処理が完了しました";
                    Message.ShowMessage(string.Format(Messages.動作レポート_ファイル作成完了, Path.GetFileName(reportPath)));

                    // Process.Start can return null, hence the null check. Dispose only frees the
                    // process handle and does not close Explorer.
                    Process.Start("explorer.exe", ($"/select,\"{reportPath}\""))?.Dispose();
                }

                // Clearing Status marks the work as finished, so a cancel click from here on
                // closes the dialog instead of cancelling.
                this.Status.Value = null;
                this.IsOk.Value = true;
                await this.SendActionMessageAsync(DialogId.Close);
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation from either the server or the report builder lands here. The dialog
                // is closed and IsOk is not set to true.
                var message = Messages.動作レポート_作成キャンセル.AppendDetailMessage(ex.GetBaseException().Message);
                Message.ShowMessage(message, image: MessageBoxImage.Hand);
                await this.SendActionMessageAsync(DialogId.Close);
            }
            catch (Exception ex)
            {
                var message = Messages.動作レポート_ファイル作成失敗.AppendDetailMessage(ex.GetBaseException().Message);
                // Other failures are traced with a stack trace and shown to the user. The dialog
                // is not closed, so the user can try again.
                TraceUtil.Exception(new StackTrace(true), ex);
                Message.ShowMessage(message, image: MessageBoxImage.Hand);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                this.Status.Value = null;
            }
        }

        /// <summary>
        /// 処理中ならキャンセルし、そうでなければダイアログを閉じます。
        /// </summary>
        public async Task CancelCommandExecutedAsync()
        {
            // A non-null Status means CreateReportFileCommandExecutedAsync is still running.
            if (this.Status.Value != null)
            {
                this.Status.Value = "キャンセルしています…";
                // Both are asked to cancel because the running step could be either a server call
                // or report creation. The create method then reaches its cancellation catch and
                // closes the dialog.
                this.reportServer?.Cancel();
                this.help?.Cancel();
            }
            else
            {
                await this.SendActionMessageAsync(DialogId.Close);
            }
            // This is set on both branches, so a cancel never leaves IsOk as true.
            this.IsOk.Value = false;
        }
    }
}
