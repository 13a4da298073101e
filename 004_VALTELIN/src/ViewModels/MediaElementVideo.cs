/*
 * Drives two WPF MediaElements, a required left source and an optional right source, through one
 * Storyboard of MediaTimelines so they play, pause, seek and step together. Initialize must run
 * first to attach the elements; SetSource then builds a fresh storyboard, and PlayReady begins it
 * paused and pumps the dispatcher until the timelines report a natural duration (CanPlay), a media
 * failure sets FailedPlay, or the timeout throws. The left timeline's CurrentTimeInvalidated
 * handler acts as the clock: it updates CurrentTime and TimeStamp, raises TimeChanged and raises
 * Completed near the end. Close and Dispose unhook handlers and release clocks, and element
 * failures are turned into a user message and passed to PlayFailed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using VALTELIN.Common;
using VALTELIN.Models;
using VALTELIN.Properties;
using VALTELIN.Settings;

namespace VALTELIN.ViewModels
{
    public class MediaElementVideo : BindableBase
    {
        #region Member

        /// <summary>
        /// Rebuilt by each SetSource and holds the left timeline plus the right one when a right
        /// file exists; the transport calls use it through targetElement and do nothing (via ?.)
        /// before the first SetSource.
        /// </summary>
        private Storyboard storyboard;
        /// <summary>
        /// The containing object handed to Begin, Pause, Resume, Seek and Stop; set once in
        /// Initialize.
        /// </summary>
        private FrameworkElement targetElement;
        private MediaElement mediaElementLeft;
        private MediaElement mediaElementRight;
        private MediaTimeline mediaTimelineLeft;
        private MediaTimeline mediaTimelineRight;

        /// <summary>
        /// True only while PlayReady(isWaitCanPlay: true) is polling; the two
        /// CurrentTimeInvalidated handlers end their wait loops once it turns false.
        /// </summary>
        private bool m_IsWaitingCanPlay;
        /// <summary>
        /// Stays false until the first SetSource, so until then IsExistFileRight reads as true.
        /// </summary>
        private bool m_IsOnceSetVideo;
        /// <summary>
        /// The left source length minus 500 ms; at any speed other than 1 the left handler pauses
        /// and completes once CurrentTime reaches it, e.g. a 60 s video completes at 59.5 s.
        /// </summary>
        private TimeSpan m_SlowOrFastForwardCompletedTime;
        private bool m_IsExistFileRight;


        #endregion

        #region Property

        public bool IsExistFileRight
        {
            // Before any source is set this reports true, so the right side counts as present;
            // after SetSource it follows the stored flag.
            get { return m_IsExistFileRight || m_IsOnceSetVideo == false; }
            set { SetProperty(ref m_IsExistFileRight, value); }
        }

        private bool _CanPlayLeft;
        public bool CanPlayLeft
        {
            get { return _CanPlayLeft; }
            set
            {
                SetProperty(ref _CanPlayLeft, value);

                // Left readiness is enough when there is no right file: left ready with no right
                // file gives CanPlay true, left ready with a right file still waits for
                // CanPlayRight.
                CanPlay = _CanPlayLeft && (_CanPlayRight || IsExistFileRight == false);
            }
        }

        private bool _CanPlayRight;
        public bool CanPlayRight
        {
            get { return _CanPlayRight; }
            set
            {
                SetProperty(ref _CanPlayRight, value);

                // Needs both sides ready; when there is no right file, CanPlay is settled by the
                // left setter instead.
                CanPlay = _CanPlayRight && _CanPlayLeft;
            }
        }

        private bool _CanPlay;
        public bool CanPlay
        {
            get { return _CanPlay; }
            private set { SetProperty(ref _CanPlay, value); }
        }

        private bool _FailedPlay;
        public bool FailedPlay
        {
            get { return _FailedPlay; }
            private set { SetProperty(ref _FailedPlay, value); }
        }

        private bool _SourceReady;
        public bool SourceReady
        {
            get { return _SourceReady; }
            private set { SetProperty(ref _SourceReady, value); }
        }

        private TimeSpan m_currentTime;
        public TimeSpan CurrentTime
        {
            get { return m_currentTime; }
            private set { SetProperty(ref m_currentTime, value); }
        }

        private DateTime m_timestamp;
        public DateTime TimeStamp
        {
            get { return m_timestamp; }
            private set { SetProperty(ref m_timestamp, value); }
        }

        private DateTime m_sourceBegin;
        public DateTime SourceBegin
        {
            get { return m_sourceBegin; }
            set { SetProperty(ref m_sourceBegin, value); }
        }

        private TimeSpan m_sourceLength;
        public TimeSpan SourceLength
        {
            get { return m_sourceLength; }
            set { SetProperty(ref m_sourceLength, value); }
        }

        /// <summary>
        /// The rate treated as rewinding; while SpeedRate equals it, the left handler never raises
        /// Completed.
        /// </summary>
        public double RewindSpeedRate { get; set; } = 0.01;

        private double m_speed_rate = 1.0;
        public double SpeedRate
        {
            get { return m_speed_rate; }
            set
            {
                // Applies the ratio to the storyboard before storing it, so a storyboard must
                // exist (SetSource called) before this is set.
                storyboard.SetSpeedRatio(targetElement, value);

                SetProperty(ref m_speed_rate, value);
            }
        }

        private int m_volume = 100;
        public int Volume
        {
            get { return m_volume; }
            set
            {
                // Volume is a 0–100 percentage mapped onto MediaElement's 0.0–1.0 scale, e.g. 75
                // becomes 0.75, and both elements get the same value.
                mediaElementLeft.Volume = value / 100.0;
                mediaElementRight.Volume = mediaElementLeft.Volume;

                SetProperty(ref m_volume, value);
            }
        }

        /// <summary>
        /// Starts as Disposed; Play resumes only from Paused and restarts from any other
        /// non-running state.
        /// </summary>
        private VideoState m_state = VideoState.Disposed;
        public VideoState State
        {
            get { return m_state; }
            set { SetProperty(ref m_state, value); }
        }

        public SensorFile SensorFile { get; private set; } = null;

        #endregion

        #region Event Processing

        public delegate void TimeChangedEventHandler(DateTime t);
        /// <summary>
        /// Carries the wall-clock time, SourceBegin plus the left playback position.
        /// </summary>
        public event TimeChangedEventHandler TimeChanged = null;

        public delegate void CompletedEventHandler();
        public event CompletedEventHandler Completed = null;

        public delegate void PlayFailedEventHandler(string errorMessage);
        public event PlayFailedEventHandler PlayFailed = null;

        #endregion

        #region Initialize

        /// <summary>
        /// Must be called before any other member. Manual loaded behaviour means the media plays
        /// only through the storyboard, and scrubbing keeps frames shown while paused or seeking.
        /// </summary>
        public void Initialize(FrameworkElement containingObject, MediaElement left, MediaElement right)
        {
            targetElement = containingObject;

            mediaElementLeft = left;
            mediaElementLeft.ScrubbingEnabled = true;
            mediaElementLeft.LoadedBehavior = MediaState.Manual;
            mediaElementLeft.UnloadedBehavior = MediaState.Close;
            mediaElementLeft.MediaFailed += MediaElement_MediaFailed;

            mediaElementRight = right;
            mediaElementRight.ScrubbingEnabled = true;
            mediaElementRight.LoadedBehavior = MediaState.Manual;
            mediaElementRight.UnloadedBehavior = MediaState.Close;
            mediaElementRight.MediaFailed += MediaElement_MediaFailed;

            // Reassigning pushes the stored volume, 100 by default, onto the newly attached
            // elements.
            Volume = Volume;

            mediaTimelineLeft = new MediaTimeline();
            mediaTimelineRight = new MediaTimeline();

            // The targets are fixed here; SetSource only swaps each timeline's Source.
            Storyboard.SetTarget(mediaTimelineLeft, mediaElementLeft);
            Storyboard.SetTarget(mediaTimelineRight, mediaElementRight);
        }

        private void MediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            StackTrace stackTrace = new StackTrace(true);

            // Picks the left timeline when the element's Name contains "Left" at a position after
            // its first character, otherwise the right one; it is used only for the path in the
            // log.
            MediaTimeline sourceTimeline = ((MediaElement)e.Source).Name.IndexOf("Left") > 0 ? mediaTimelineLeft : mediaTimelineRight;
            TraceUtil.Exception(stackTrace, e.ErrorException, "ビデオの再生中にエラーが発生しました [" + sourceTimeline.Source.AbsolutePath + "]");

            // Both elements can fail for one file pair; only the first failure closes the source
            // and raises PlayFailed, while every failure is still logged.
            if (FailedPlay == true)
                return;

            FailedPlay = true;
            // Closing releases both files and clears state, and because FailedPlay is now set, any
            // PlayReady or PlayReadyAsync wait ends.
            Close(isReleaseVideoFile:true);

            StringBuilder errorMessage = new StringBuilder("動画が再生できません。");
            // The message gets one line chosen by exception type, and for COM errors by HRESULT,
            // with a fallback line for unlisted codes.
            if (e.ErrorException is FileFormatException)
            {
                errorMessage.AppendLine("対応していない動画フォーマットです。\n\n動画ファイルに異常がある可能性があります。");
            }
            else if (e.ErrorException is FileNotFoundException)
            {
                errorMessage.AppendLine("ビデオファイルが一時的に利用できない状態か、見つかりません。アプリケーションを再起動してやり直してください。");
            }
            else if (e.ErrorException is COMException)
            {
                errorMessage.AppendLine("メディアプレーヤーのエラーです。\n");
                switch (e.ErrorException.HResult)
                {
                    case unchecked((int)0xC00D1195): errorMessage.AppendLine("ディスクの空き容量がありません。"); break;
                    case unchecked((int)0xC00D1199): errorMessage.AppendLine("この動画フォーマット、またはコーデックはサポートされていません。動画ファイルに異常がある可能性があります。"); break;
                    case unchecked((int)0xC00D119A): errorMessage.AppendLine("この動画フォーマットはサポートされていないか、必要なコーデックがありません。動画ファイルに異常がある可能性があります。"); break;
                    case unchecked((int)0xC00D11B1): errorMessage.AppendLine("動画ファイルが開けませんでした。アプリケーションを再起動してやり直してください。動画ファイルに異常がある可能性があります。"); break;
                    case unchecked((int)0xC00D11C5): errorMessage.AppendLine("動画ファイルが壊れています。"); break;
                    case unchecked((int)0xC00D11C6): errorMessage.AppendLine("メモリが不足しています。不要なアプリケーションを終了して、やり直してください。"); break;
                    case unchecked((int)0xC00D11C8): errorMessage.AppendLine("必要なコーデックが見つかりません。メディアプレーヤーを再インストールするか、グラフィックドライバを更新してください。"); break;
                    case unchecked((int)0xC00D11CC): errorMessage.AppendLine("メディアプレーヤーを再インストールしてください。"); break;
                    case unchecked((int)0xC00D11CD): errorMessage.AppendLine("不明なエラーです。アプリケーションを再起動してやり直してください。"); break;
                    case unchecked((int)0xC00D11E5): errorMessage.AppendLine("オーディオデバイスの接続が解除されました。再生しなおしてください。"); break;
                    case unchecked((int)0xC00D11D1): errorMessage.AppendLine("デバイスドライバーを更新してください。"); break;
                    case unchecked((int)0xC00D11D2): errorMessage.AppendLine("ファイルへのアクセスが拒否されました。アプリケーションを再起動してやり直してください。"); break;
                    case unchecked((int)0xC00D11D4): errorMessage.AppendLine("処理ができませんでした。再生しなおしてください。"); break;
                    default: errorMessage.AppendLine("アプリケーションを再起動してください。"); break;
                }
            }
            else
            {
                // Any other exception appends its own message and HResult.
                errorMessage.AppendLine("\n" + e.ErrorException.Message + "(" + e.ErrorException.HResult + ")");
            }

            // Raised once per source: the FailedPlay guard above blocks repeats until SetSource
            // resets it.
            PlayFailed?.Invoke(errorMessage.ToString());
        }

        #endregion

        #region Player

        /// <summary>
        /// Requires a non-null sensorFile. Tears down any previous source, points the left timeline
        /// at the main video and the right one at the secondary video when present, builds a new
        /// storyboard and then blocks in PlayReady, which throws on missing video info or a
        /// timeout.
        /// </summary>
        public void SetSource(SensorFile sensorFile)
        {
            Close(isReleaseVideoFile: true);

            SensorFile = sensorFile;

            string movM = SensorFile.VideoFileInfoM.FullName;
            string movS = SensorFile.VideoFileInfoS?.FullName;
            DateTime beginTime = SensorFile.FirstTimeStamp;

            TraceUtil.OperationInfo(new StackTrace(true), "ビデオの再生準備中です…　車外：{0}　車内：{1}　録画開始日時：{2}", movM, movS, beginTime);

            FailedPlay = false;
            SourceBegin = beginTime;
            TimeStamp = beginTime;
            bool isExistsMovS = movS != null;

            // The flag is passed explicitly because IsExistFileRight is only updated further down;
            // with a right file only the right element is audible, otherwise only the left.
            SetMute(false, isExistsMovS);

            mediaTimelineLeft.Source = new Uri(movM);
            mediaTimelineRight.Source = isExistsMovS ? new Uri(movS) : null;

            // Close above removed both handlers, so each SetSource attaches them exactly once.
            mediaTimelineLeft.CurrentTimeInvalidated += MediaTimelineLeft_CurrentTimeInvalidated;
            mediaTimelineRight.CurrentTimeInvalidated += MediaTimelineRight_CurrentTimeInvalidated;

            // Removing the old storyboard drops its clocks from the target before the new one
            // takes over.
            storyboard?.Remove();
            storyboard = new Storyboard();
            storyboard.Children.Add(mediaTimelineLeft);
            // Without a right file the right timeline is left out, so only the left element plays.
            if (isExistsMovS) storyboard.Children.Add(mediaTimelineRight);

            m_IsOnceSetVideo = true;
            IsExistFileRight = isExistsMovS;
            SourceReady = true;

            PlayReady(isWaitCanPlay: true);
        }

        /// <summary>
        /// The left position drives CurrentTime, TimeStamp, TimeChanged and Completed for both
        /// elements.
        /// </summary>
        private async void MediaTimelineLeft_CurrentTimeInvalidated(object sender, EventArgs e)
        {
            // 再生位置の更新イベント
            if (mediaElementLeft.Clock.CurrentTime.HasValue)
            {
                CurrentTime = mediaElementLeft.Clock.CurrentTime.Value;

                // 左側再生可否判定（最初に再生する側）
                if (CanPlayLeft == false && CurrentTime == TimeSpan.Zero && SourceLength == TimeSpan.Zero)
                {
                    while (true)
                    {
                        if (m_IsWaitingCanPlay == false)
                        {
                            return;
                        }
                        else if (mediaElementLeft.NaturalDuration.HasTimeSpan)
                        {
                            SourceLength = mediaElementLeft.NaturalDuration.TimeSpan;

                            // 最終フレーム１フレーム分前で再生終了とする
                            m_SlowOrFastForwardCompletedTime = SourceLength.Subtract(TimeSpan.FromMilliseconds(500));

                            CanPlayLeft = true;
                            break;
                        }
                        else if (FailedPlay)
                        {
                            return;
                        }
                        else
                        {
                            await Task.Yield();
                        }
                    }
                }

                // E.g. SourceBegin 10:00:00 and a position of 00:01:30 give a TimeStamp of
                // 10:01:30.
                TimeStamp = SourceBegin.Add(mediaElementLeft.Clock.CurrentTime.Value);
                TimeChanged?.Invoke(TimeStamp);

                // 終了判定（再生終了時の１フレーム分前で再生終了とする）
                bool isSlowOrFastForwardEnd = (SpeedRate != 1d && CurrentTime >= m_SlowOrFastForwardCompletedTime);
                // Completed needs a known length, a rate other than the rewind rate, the end or
                // the early cut-off reached, and a subscriber; it is posted at Background priority
                // so it runs after the current tick.
                if (SourceLength > TimeSpan.Zero && SpeedRate != RewindSpeedRate && (CurrentTime >= SourceLength || isSlowOrFastForwardEnd) && Completed != null)
                {
                    if (isSlowOrFastForwardEnd)
                    {
                        // Pauses only for the early cut-off; at normal speed the timeline runs to
                        // its natural end.
                        Pause();
                    }

                    await mediaElementLeft.Dispatcher.InvokeAsync(() => Completed(), DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// The right handler only settles readiness; it never updates time or raises events.
        /// </summary>
        private async void MediaTimelineRight_CurrentTimeInvalidated(object sender, EventArgs e)
        {
            // 再生位置の更新イベント
            if (mediaElementRight.Clock.CurrentTime.HasValue == false)
                return;

            TimeSpan currentTime = mediaElementRight.Clock.CurrentTime.Value;

            // 右側再生可否判定（左側を再生した後で再生する側）
            if (CanPlayRight == false && currentTime == TimeSpan.Zero)
            {
                while (true)
                {
                    if (m_IsWaitingCanPlay == false)
                    {
                        break;
                    }
                    else if (mediaElementRight.NaturalDuration.HasTimeSpan)
                    {
                        CanPlayRight = true;
                        break;
                    }
                    else if (FailedPlay)
                    {
                        return;
                    }
                    else
                    {
                        await Task.Yield();
                    }
                }

                // Reached after either break, so the handler also detaches when the wait ended
                // before the right side was ready.
                mediaTimelineRight.CurrentTimeInvalidated -= MediaTimelineRight_CurrentTimeInvalidated;
            }
        }

        /// <summary>
        /// Throws when either video has no info, before anything starts. Otherwise it begins the
        /// storyboard paused and, when asked, blocks until ready, failed or timed out.
        /// </summary>
        public void PlayReady(bool isWaitCanPlay = false)
        {
            StackTrace stackTrace = new StackTrace(true);

            if (SensorFile.OutsideVideoInfo.IsNoInfo || SensorFile.InsideVideoInfo.IsNoInfo)
            {
                // ビデオ情報が取得できない場合は再生しない
                TraceUtil.OperationInfo(stackTrace, "ビデオが再生できません。ファイルプロパティからビデオ情報が取得できません。{0}", SensorFile.SensorFileInfo.Name);
                throw new Exception(string.Format(Messages.ビデオ_オープン不可, "ビデオ情報なし"));
            }

            // Begin with isControllable true lets later Pause, Resume, Seek and Stop reach the
            // clocks through targetElement.
            storyboard?.Begin(targetElement, true);
            Pause();

            if (isWaitCanPlay)
            {
                m_IsWaitingCanPlay = true;

                DateTime timeout = DateTime.Now.Add(AppSettings.FileInput.CanPlayTimeout);
                // Each pass queues an empty Background-priority item and waits up to 200 ms for
                // it, giving the handlers' Task.Yield loops time to run on the dispatcher.
                while (CanPlay == false && FailedPlay == false && DateTime.Now < timeout)
                {
                    // mediaElement.InvalidateVisual() を待つ
                    mediaTimelineLeft.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { })).Wait(TimeSpan.FromMilliseconds(200));
                }

                m_IsWaitingCanPlay = false;

                // A failure is reported through PlayFailed rather than here; only a timeout throws.
                if (CanPlay == false && FailedPlay == false)
                {
                    SourceReady = false;
                    TraceUtil.OperationInfo(stackTrace, "ビデオが再生できません。タイムアウトしました。{0}, {1}", SensorFile?.VideoFileInfoM.Name, SensorFile?.VideoFileInfoS?.Name);
                    throw new Exception(string.Format(Messages.ビデオ_オープン不可, "タイムアウト"));
                }
                else
                {
                    // SourceReady is false here when a failure closed the source during the wait,
                    // so only successful opens are logged.
                    if (SourceReady)
                    {
                        TraceUtil.OperationInfo(stackTrace, "車外ビデオの再生を開始しました。{0}　({1}x{2})　{3}fps　{4}bps",
                            SensorFile?.VideoFileInfoM.Name, SensorFile?.OutsideVideoInfo.VideoFrameWidth, SensorFile?.OutsideVideoInfo.VideoFrameHeight,
                            SensorFile?.OutsideVideoInfo.VideoFrameRate, SensorFile?.OutsideVideoInfo.VideoBitrate);

                        if (IsExistFileRight)
                        {
                            TraceUtil.OperationInfo(stackTrace, "車内ビデオの再生を開始しました。{0}　({1}x{2})　{3}fps　{4}bps",
                                SensorFile?.VideoFileInfoS.Name, SensorFile?.InsideVideoInfo.VideoFrameWidth, SensorFile?.InsideVideoInfo.VideoFrameHeight,
                                SensorFile?.InsideVideoInfo.VideoFrameRate, SensorFile?.InsideVideoInfo.VideoBitrate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike PlayReady this has no timeout and no video-info check, so the task ends only once
        /// CanPlay or FailedPlay turns true.
        /// </summary>
        public Task PlayReadyAsync()
        {
            storyboard?.Begin(targetElement, true);
            Pause();

            // Polls on a pool thread until the source can play or has failed; like PlayReady, a
            // failure is reported through PlayFailed, so the task then ends without an exception.
            return Task.Run(() =>
            {
                while (true)
                {
                    if (CanPlay || FailedPlay)
                    {
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(200);
                    }
                }
            });
        }

        /// <summary>
        /// A running state is left alone, Paused resumes where it stopped, and any other state
        /// restarts the storyboard from the beginning.
        /// </summary>
        public void Play()
        {
            if (State != VideoState.Running)
            {
                if (State == VideoState.Paused)
                {
                    storyboard?.Resume(targetElement);
                }
                else
                {
                    storyboard?.Begin(targetElement, true);
                }
            }

            State = VideoState.Running;
        }

        public void Pause()
        {
            storyboard?.Pause(targetElement);
            State = VideoState.Paused;
        }

        /// <summary>
        /// Pauses and seeks back to the last reported position so the shown frame matches
        /// CurrentTime.
        /// </summary>
        public void ResumeReady()
        {
            Pause();
            Seek(CurrentTime);
        }

        public void Stop()
        {
            storyboard?.Stop(targetElement);
            State = VideoState.Stopped;
        }

        /// <summary>
        /// Negative offsets are rejected with false; any other offset, even past the end, is passed
        /// to the storyboard, measured from the beginning.
        /// </summary>
        public bool Seek(TimeSpan offset)
        {
            if (offset < TimeSpan.Zero)
                return false;

            storyboard?.Seek(targetElement, offset, TimeSeekOrigin.BeginTime);
            return true;
        }

        public bool Step(int frame)
        {
            TimeSpan destinationPosition;
            return Step(frame, out destinationPosition);
        }

        /// <summary>
        /// Pauses first so the seek lands on a still frame; the end-of-video check is skipped, so
        /// only a negative target fails.
        /// </summary>
        public bool Step(int frame, out TimeSpan destinationPosition)
        {
            if (State == VideoState.Running)
            {
                Pause();
            }

            bool result = TestStep(frame, out destinationPosition, null, false);
            if (result == false)
            {
                return false;
            }
            else
            {
                Seek(destinationPosition);

                // Pausing again leaves State as Paused after the seek.
                Pause();

                return true;
            }
        }

        public bool TestStep(int frame, TimeSpan? currentPosition = null, bool isTestEndOfVideo = true)
        {
            TimeSpan destinationPosition;
            return TestStep(frame, out destinationPosition, currentPosition, isTestEndOfVideo);
        }

        /// <summary>
        /// The target is the position plus frame times FrameBackMillisecondsMOV, e.g. at 5 s with
        /// 40 ms per frame, frame -3 gives 4.88 s. It is valid when not negative and, if
        /// isTestEndOfVideo, not past SourceLength.
        /// </summary>
        public bool TestStep(int frame, out TimeSpan destinationPosition, TimeSpan? currentPosition = null, bool isTestEndOfVideo = true)
        {
            currentPosition = currentPosition ?? CurrentTime;

            destinationPosition = currentPosition.Value.Add(TimeSpan.FromMilliseconds(frame * AppSettings.FileInput.FrameBackMillisecondsMOV));

            return (destinationPosition >= TimeSpan.Zero) && (isTestEndOfVideo == false || destinationPosition <= SourceLength);
        }

        /// <summary>
        /// Muting silences both elements; unmuting makes exactly one audible, the right one when a
        /// right file exists, else the left. The optional argument overrides IsExistFileRight.
        /// </summary>
        public void SetMute(bool isMute, bool? isExistFileRight = null)
        {
            if (isMute)
            {
                mediaElementLeft.IsMuted = true;
                mediaElementRight.IsMuted = true;
            }
            else
            {
                isExistFileRight = isExistFileRight ?? IsExistFileRight;

                mediaElementLeft.IsMuted = ((bool)isExistFileRight == true) ? true : false;
                mediaElementRight.IsMuted = ((bool)isExistFileRight == true) ? false : true;
            }
        }

        /// <summary>
        /// ソースのCloseを行った場合、最後に表示されていたフレーム画像が消えるときは、再描画する。
        /// 最後に表示されていたフレーム画像を残す場合（例：ファイル入力画面のビデオビューなど）は、再描画しない選択肢もある。
        /// </summary>
        public void Refresh()
        {
            mediaElementLeft.InvalidateVisual();
            mediaElementRight.InvalidateVisual();
        }

        /// <summary>
        /// With isReleaseVideoFile the source is forgotten entirely (state, handlers and clocks);
        /// without it only the elements that became playable are closed. isResetTimeStamp and its
        /// TimeChanged call only take effect together with a release.
        /// </summary>
        public void Close(bool isReleaseVideoFile = false, bool isResetTimeStamp = false, bool isRefresh = false)
        {
            if (isReleaseVideoFile)
            {
                SourceReady = false;

                if (isResetTimeStamp)
                {
                    SourceBegin = new DateTime(2000, 1, 1);
                    TimeStamp = SourceBegin;
                    TimeChanged?.Invoke(TimeStamp);
                }

                CurrentTime = TimeSpan.Zero;
                SourceLength = TimeSpan.Zero;

                SensorFile = null;

                mediaTimelineLeft.CurrentTimeInvalidated -= MediaTimelineLeft_CurrentTimeInvalidated;
                mediaTimelineRight.CurrentTimeInvalidated -= MediaTimelineRight_CurrentTimeInvalidated;
            }

            // Only elements that became playable are closed, and clearing their flags recomputes
            // CanPlay as false.
            if (CanPlayLeft == true)
            {
                mediaElementLeft.Close();
                CanPlayLeft = false;
            }

            if (CanPlayRight == true)
            {
                mediaElementRight.Close();
                CanPlayRight = false;
            }

            if (isReleaseVideoFile)
            {
                // Removing the clocks disconnects the elements from the storyboard's timelines.
                mediaElementLeft.Clock = null;
                mediaElementRight.Clock = null;
            }

            if (isRefresh)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Marks the source not ready, releases both files and removes the storyboard's clocks from
        /// the target.
        /// </summary>
        public void Dispose()
        {
            SourceReady = false;

            Close(isReleaseVideoFile: true);

            storyboard?.Remove();
        }

        #endregion
    }
}
