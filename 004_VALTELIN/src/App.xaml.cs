/*
 * Starts the WPF application and handles its exit and unhandled exceptions. Startup registers the
 * non-UI-thread exception handler, parses the command line, starts Media Foundation and only then
 * creates and shows the main window. A parse failure shows the help text and exits with code 1
 * before any of the later steps run. On exit, settings are saved and Media Foundation is shut down
 * only when parsing succeeded, which mirrors the startup path. Unhandled exceptions are logged and
 * shown in a modal diagnostic window; on the UI thread, an OperationCanceledException instead ends
 * the application normally.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using SharpDX.MediaFoundation;
using VALTELIN.Common;
using VALTELIN.Models;
using VALTELIN.Settings;
using VALTELIN.Views;

namespace VALTELIN
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// 現在のアプリケーション
        /// </summary>
        public static new App Current => (App)Application.Current;

        /// <summary>
        /// 外部サーバーとの通信に共用する HttpClient
        /// </summary>
        public HttpClient HttpClient { get; } = new HttpClient();

        /// <summary>
        /// 起動時の処理
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Registered before argument parsing, so an exception on another thread from this
            // point on still reaches the diagnostic window.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // コマンドライン引数を解析する（MainWindow が AppArgument.Value を参照する）
            AppArgument.Parse();
            // Returning here skips Media Foundation and the main window. OnExit checks the same
            // flag, so it neither saves settings nor shuts down a Media Foundation that never
            // started.
            if (!AppArgument.IsParseSuccessed)
            {
                MessageBox.Show(AppArgument.HelpText.ToString(), "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            // Media Foundation を開始する（書き出しとビデオ情報取得が使う）
            MediaManager.Startup();

            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        /// <summary>
        /// 終了時の処理
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            if (AppArgument.IsParseSuccessed)
            {
                // 前回のフォルダーやフィルターを次回に引き継ぐ
                AppSettings.Save();
                MediaManager.Shutdown();
            }
            base.OnExit(e);
        }

        /// <summary>
        /// UIスレッドで処理されなかった例外
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // The exception is marked handled so WPF does not end the process on its own; the code
            // below picks the exit code instead: 0 for a cancelled login, 1 for anything else.
            e.Handled = true;
            // ログインのキャンセル（ShowDialogWithCancel）はアプリを終了する
            if (e.Exception.GetBaseException().GetType() == typeof(OperationCanceledException))
            {
                // GetBaseException unwraps to the innermost exception, and the type comparison is
                // exact, so a derived type such as TaskCanceledException takes the error path
                // instead.
                TraceUtil.OperationInfo(new StackTrace(true), "ログインがキャンセルされました。");
                Shutdown();
                return;
            }
            ShowUnhandledException(e.Exception);
            Shutdown(1);
        }

        /// <summary>
        /// UIスレッド以外で処理されなかった例外
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This event can be raised on any thread, so the window is shown through the UI
            // dispatcher. Invoke blocks the calling thread until the dialog is closed.
            Dispatcher.Invoke(() => ShowUnhandledException((Exception)e.ExceptionObject));
        }

        /// <summary>
        /// 例外をログに記録し、診断情報ウィンドウのエラー情報に表示する
        /// </summary>
        private void ShowUnhandledException(Exception ex)
        {
            TraceUtil.FatalException(new StackTrace(true), ex, "処理されない例外が発生しました。");
            // ShowDialog blocks until the user closes the window, so the caller's Shutdown runs
            // only afterwards.
            new DiagnosticWindow(ex.ToString()).ShowDialog();
        }
    }
}
