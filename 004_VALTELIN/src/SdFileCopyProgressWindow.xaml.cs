namespace VALTELIN
{
    using System;
    using System.Collections.Generic;
    using System.Reactive.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using VALTELIN.Models;

    /// <summary>
    /// SdFileCopyProgressWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SdFileCopyProgressWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Defines the OnCallbackClosed.
        /// </summary>
        /// <param name="result">The result<see cref="bool"/>.</param>
        public delegate void OnCallbackClosed(bool result);

        /// <summary>
        /// Defines the m_copyList.
        /// </summary>
        private List<SensorFileGroup> m_copyList;

        /// <summary>
        /// Defines the m_copyDestFolderPath.
        /// </summary>
        private string m_copyDestFolderPath;

        /// <summary>
        /// Defines the m_callbackClosed.
        /// </summary>
        private OnCallbackClosed m_callbackClosed;

        /// <summary>
        /// Defines the Value.
        /// </summary>
        public double Value;

        /// <summary>
        /// Defines the m_ProgressTimer.
        /// </summary>
        private DispatcherTimer m_ProgressTimer;

        /// <summary>
        /// Defines the m_subscription.
        /// </summary>
        private IDisposable m_subscription;

        /// <summary>
        /// Guards Value between the abort button and the copy loop.
        /// </summary>
        private readonly object m_valueLock = new object();


        /// <summary>
        /// Initializes a new instance of the <see cref="SdFileCopyProgressWindow"/> class.
        /// </summary>
        /// <param name="copyList">The copyList<see cref="List{SensorFileGroup}"/>.</param>
        /// <param name="copyDestFolderPath">The copyDestFolderPath<see cref="string"/>.</param>
        /// <param name="callbackClosed">The callbackClosed<see cref="OnCallbackClosed"/>.</param>
        public SdFileCopyProgressWindow(List<SensorFileGroup> copyList, string copyDestFolderPath, OnCallbackClosed callbackClosed)
        {
            // 初期化メソッド
            InitializeComponent();

            // The list, destination and callback are only stored here; copying starts from Loaded,
            // so the window is visible before any work begins.
            m_copyList = copyList;
            m_copyDestFolderPath = copyDestFolderPath;
            m_callbackClosed = callbackClosed;
        }

        /// <summary>
        /// The ProgressTimer_Tick.
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/>.</param>
        /// <param name="event_args">The event_args<see cref="EventArgs"/>.</param>
        private void ProgressTimer_Tick(object sender, EventArgs event_args)
        {
            // Value is written by the background copy and read here on the UI thread every 200 ms,
            // so the bar shows the last value written rather than each step.
            if (!double.IsInfinity(Value))
            {
                SdFileCopyProgressBar.Value = Value;
            }
        }

        /// <summary>
        /// The SdFileCopyProgressWindow_Loaded.
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/>.</param>
        /// <param name="e">The e<see cref="RoutedEventArgs"/>.</param>
        private void SdFileCopyProgressWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // DoCopy runs off the UI thread; ObserveOnDispatcher brings its result back to
            // the UI thread, because DialogResult can only be set there, and setting it closes the
            // window.
            m_subscription = Observable.Start(() => DoCopy()).ObserveOnDispatcher().Subscribe(result =>
            {
                // Executed on UI Thread.
                this.DialogResult = result;
            });

            //
            // ProgressBarのUpdate頻度は5Hz程度思想.Bindingするのが綺麗だが.
            //
            m_ProgressTimer = new DispatcherTimer();
            // 200 ms gives about five updates per second.
            this.m_ProgressTimer.Interval = TimeSpan.FromMilliseconds(200);
            this.m_ProgressTimer.Tick += this.ProgressTimer_Tick;
            m_ProgressTimer.Start();
        }

        /// <summary>
        /// The SdFileCopyProgressWindow_Closed.
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/>.</param>
        /// <param name="e">The e<see cref="EventArgs"/>.</param>
        private void SdFileCopyProgressWindow_Closed(object sender, EventArgs e)
        {
            // A copy still running when the window is closed from its title bar no longer sets
            // DialogResult, and the progress timer stops with the window.
            m_subscription?.Dispose();
            m_ProgressTimer?.Stop();
            // The callback gets false whenever DialogResult is unset, for example when the window
            // is closed from its title bar.
            if (this.m_callbackClosed != null)
            {
                bool result = false;
                if (this.DialogResult != null)
                {
                    result = (bool)this.DialogResult;
                }
                this.m_callbackClosed(result);
            }
        }

        /// <summary>
        /// 中止
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param> 
        private void QuitButtonClick(object sender, RoutedEventArgs e)
        {
            // Abort works by pushing Value to 100; the copy loop checks this after each file and
            // stops with false, but the file currently being copied still finishes.
            lock (m_valueLock) Value = 100.0;
        }


        /// <summary>
        /// The DoCopy.
        /// </summary>
        /// <returns>The <see cref="bool"/>.</returns>
        private bool DoCopy()
        {
            try
            {
                Value = 0.0;
                // Each step is an equal share of 100, so more than 100 groups still move the bar
                // and a full run ends at about 100. 0 groups leave the loop unrun and return true.
                double step = 100.0 / m_copyList.Count;
                for (int i = 0; i < m_copyList.Count; i++)
                {
                    // Only the first file of each group is backed up.
                    m_copyList[i].Files[0].BackupFile(m_copyDestFolderPath);
                    // This check comes after the copy and before the increment, so only an abort
                    // sets Value to 100 or more here; the largest step, 100 for one group, is
                    // added after the check.
                    if (Value >= 100.0)
                    {
                        return false;
                    }

                    // An abort that lands after the check is kept, not overwritten by the step, and
                    // the next check stops the loop.
                    lock (m_valueLock) if (Value < 100.0) Value += step;

                }
                return true;
            }
            catch
            {
                // Any exception during copying ends the whole run with false, and the remaining
                // groups are skipped.
                return false;
            }
        }

        /// <summary>
        /// The SdFileCopy_OnStateChanged.
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/>.</param>
        /// <param name="e">The e<see cref="EventArgs"/>.</param>
        private void SdFileCopy_OnStateChanged(object sender, EventArgs e)
        {
            switch (this.WindowState)
            {
                case WindowState.Minimized:
                    // Minimizing this dialog minimizes its owner too; Owner must be set before it
                    // is shown, or this line throws.
                    this.Owner.WindowState = WindowState.Minimized;
                    break;

                case WindowState.Normal:
                case WindowState.Maximized:
                    break;

                default:
                    break;
            }
        }
    }
}
