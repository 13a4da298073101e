/*
 * Runs an export on a background thread while showing its progress. Observable.Start calls
 * DoTranscode off the UI thread; its boolean result is observed on the dispatcher and becomes
 * DialogResult, which closes the window. Progress that Save reports through TranscodeProgress is
 * stored in Value, and a 200 ms DispatcherTimer copies it onto the progress bar, so the worker
 * never touches controls. The caller sets Save's options and the OutputFile paths before showing
 * the window. Quitting sets IsCancel and asks Save to stop, and ErrorMessage carries failure text
 * back to the caller.
 */
using System;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using VALTELIN.Common;
using VALTELIN.Models;
using VALTELIN.Properties;

// ReSharper disable InconsistentNaming
// ReSharper disable UnusedMember.Global

namespace VALTELIN
{
    /// <summary>
    /// ファイルの書き出し処理の進捗状況を表示するウィンドウ。
    /// </summary>
    public partial class ExportProgressWindow : MetroWindow
    {
        #region 照合

        /// <summary>
        /// Export job shared by the worker and the quit button; DoTranscode disposes it when it
        /// finishes, so each window runs one export.
        /// </summary>
        public Save Save { get; private set; } = new Save();

        /// <summary>
        /// Destinations for the inside, outside and joined videos respectively, each used only when
        /// Save selects that video.
        /// </summary>
        internal string OutputFile { get; set; } = null;
        internal string OutputFile2 { get; set; } = null;
        internal string OutputFile3 { get; set; } = null;

        #endregion

        #region 目的プロパティ

        /// <summary>
        /// Set only when the export fails with a non-empty base exception message; cancellation
        /// leaves it null.
        /// </summary>
        public string ErrorMessage { get; private set; }

        #endregion

        #region 追加変更変数

        /// <summary>
        /// Latest progress rate, written from the worker thread through TranscodeProgress and read
        /// on each timer tick.
        /// </summary>
        public double Value = 0;
        private DispatcherTimer m_ProgressTimer;
        private IDisposable m_subscription;
        /// <summary>
        /// Set by the quit button and checked after the cut-out step returns, so no transcoding
        /// starts once it is true.
        /// </summary>
        public bool IsCancel { get; private set; } = false;
        #endregion

        public ExportProgressWindow()
        {
            InitializeComponent();
        }

        #region イベントハンドラ

        private void ProgressTimer_Tick(object sender, EventArgs event_args)
        {
            // An infinite or NaN rate, which may come from dividing by a zero duration, is ignored
            // so the progress bar keeps its last value.
            if (double.IsInfinity(Value) || double.IsNaN(Value)) return;
            ExportProgressBar.Value = Value;
        }

        private void ExportProgressWindow_Loaded(object sender, RoutedEventArgs e)
        {
            m_subscription = Observable.Start(() => // バックグラウンドスレッドで実行する。
            {
                return DoTranscode();
            }).ObserveOnDispatcher().Subscribe( // 結果の反映はUIスレッドで実行する。
                result =>
                {
                    // True closes the dialog as a success; false covers both cancellation and
                    // failure, and callers can check IsCancel and ErrorMessage.
                    DialogResult = result;
                });

            m_ProgressTimer = new DispatcherTimer()
            {
                Interval = TimeSpan.FromMilliseconds(200),
            };
            m_ProgressTimer.Tick += ProgressTimer_Tick;
            m_ProgressTimer.Start();
        }

        private void ExportProgressWindow_Closed(object sender, EventArgs e)
        {
            // An export still running when the window is closed from its title bar no longer sets
            // DialogResult, and the progress timer stops with the window.
            m_subscription?.Dispose();
            m_ProgressTimer?.Stop();
        }

        private void QuitButtonClick(object sender, RoutedEventArgs e)
        {
            IsCancel = true;
            // IsCancel is set before Save.Cancel, so DoTranscode sees it after the cut-out step.
            Save.Cancel();
        }

        #endregion

        private bool DoTranscode()
        {
            var stack = new StackTrace(true);

            try
            {
                // 映像ファイル（保存用、解析用）の中から（時間範囲選択で指定された）必要部分の切り出しを行う。
                Value = 0;
                // Blocks the worker thread on the async cut-out; any exception arrives wrapped in
                // an AggregateException, which the catch clauses below unwrap.
                var (outsideVideoFilePath, insideVideoFilePath, outAndInsideVideoFilePath) = Save.CutOutVideoFileWithinRangeAsync(TranscodeProgress).Result;
                if (IsCancel) return false;

                // 必要部分の所定ファイルを保存するよう選択されていれば、保存用ファイルを出力する。
                #region

                if (Save.IsSaveWmv)
                {
                    // Local helper that blocks until one transcode finishes, so the selected
                    // videos are written one after another.
                    void transcodeVideoFile(VideoKind videoKind, string sourceFilePath, string destinationFilePath)
                    {
                        Save.TranscodeVideoFileAsync(videoKind, sourceFilePath, destinationFilePath, TranscodeProgress).Wait();
                    }

                    if (Save.IsSaveInsideVideo)
                    {
                        TraceUtil.Info(stack, "start to transcode inside video. {0} > {1}", insideVideoFilePath, OutputFile);
                        transcodeVideoFile(VideoKind.Inside, insideVideoFilePath, OutputFile);
                        TraceUtil.Info(stack, "finish to transcode inside video.");
                    }

                    if (Save.IsSaveOutsideVideo)
                    {
                        TraceUtil.Info(stack, "start to transcode outside video. {0} > {1}", outsideVideoFilePath, OutputFile2);
                        transcodeVideoFile(VideoKind.Outside, outsideVideoFilePath, OutputFile2);
                        TraceUtil.Info(stack, "finish to transcode outside video.");
                    }

                    if (Save.IsSaveBothVideo)
                    {
                        TraceUtil.Info(stack, "start to transcode joined video. {0} > {1}", outAndInsideVideoFilePath, OutputFile3);
                        transcodeVideoFile(VideoKind.Both, outAndInsideVideoFilePath, OutputFile3);
                        TraceUtil.Info(stack, "finish to transcode joined video.");
                    }
                }

                #endregion

                TraceUtil.Info(stack, "TranscodeFile finished successfully.");
                return true;
            }
            catch (AggregateException ae) when (ae.GetBaseException() is TaskCanceledException) // キャンセルされた場合はエラーとして扱わない。
            {
                // Do Nothing
            }
            catch (Exception e)
            {
                // GetBaseException reaches through AggregateException wrappers to the innermost
                // cause.
                var baseException = e.GetBaseException();
                if (!string.IsNullOrEmpty(baseException.Message)) ErrorMessage = baseException.Message;
                TraceUtil.Exception(stack, baseException, "TranscodeFile failed.");
            }
            finally
            {
                // Runs on success, cancellation and failure alike.
                Save.Dispose();
            }
            // Reached only after cancellation or failure.
            return false;
        }

        private void Export_OnStateChanged(object sender, EventArgs e)
        {
            switch (WindowState)
            {
                case WindowState.Minimized:
                    Owner.WindowState = WindowState.Minimized; // 親ウィンドウも合わせて最小化する。
                    break;
            }
        }

        private void TranscodeProgress(double progressRate)
        {
            // Called by Save on the worker thread; it only stores the rate and leaves the UI
            // update to ProgressTimer_Tick.
            this.Value = progressRate;
        }
    }
}
