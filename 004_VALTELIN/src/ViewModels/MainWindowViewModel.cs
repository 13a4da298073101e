/*
 * Holds the state behind the main window: the loaded sensor file groups, a flat list of their
 * sensor data, the group being played, the current datum, the video layout, the graph-line
 * toggles, the zoom and pan, and the export options. Most flags are computed from other fields, so
 * each setter raises change notifications for the flags that depend on it. ScanFolder reads the
 * "*m.mov" files of a folder in parallel, orders them by first timestamp and splits them into
 * groups. LoadSensorGroups then replaces the collections and starts at the first datum.
 * GetFileGroupIndex maps a time to a group index, OpenVideoInGroup opens that group's first file
 * in Video, and UpdateCurrentDatum follows the playback time. The three export-source setters keep
 * at least one stored choice on, and the two that need the full installation key are forced off
 * without it.
 */
using VALTELIN.CheckPID;
using VALTELIN.Common;
using VALTELIN.Common.Extensions;
using VALTELIN.Models;
using VALTELIN.Properties;
using VALTELIN.Rpc.Properties;
using VALTELIN.Settings;
using VALTELIN.Views;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using static VALTELIN.Common.TraceUtil;

namespace VALTELIN.ViewModels
{
    /// <summary>
    /// Model：このアプリケーション
    /// </summary>
    internal class MainWindowViewModel : ReactivePropertyViewModelBase
    {
        /// <summary>
        /// ビデオレイアウト
        /// </summary>
        public enum VideoLayout
        {
            /// <summary>
            /// Both keeps the two-screen panel. LeftOnly and RightOnly make VideoZoomed true:
            /// RightOnly hides the left video and LeftOnly hides the right one.
            /// </summary>
            Both = 0,
            LeftOnly = 1,
            RightOnly = 2,
        }

        /// <summary>
        /// Filled on the first read of FullAppTitle and reused after that. Setting it back to null
        /// makes the next read rebuild the title.
        /// </summary>
        public string m_FullAppTitle;

        /// <summary>
        /// 属性値：全画面表示タイトル
        /// </summary>
        public string FullAppTitle
        {
            get
            {
                if (m_FullAppTitle == null)
                {
                    var pkgVersion = Assembly.GetExecutingAssembly().GetName().Version;
                    m_FullAppTitle = string.Format("{0} - v{1}{2}", Words.アプリ_名称, pkgVersion,
                        AppArgument.Value.ExternalControl ? " " + Words.アプリ_外部制御識別名 : null);
                }
                return m_FullAppTitle;
            }
        }

        /// <summary>
        /// Nullable in type, but the constructor always assigns it, and many members below
        /// dereference it with "!".
        /// </summary>
        private MediaElementVideo? m_Video;
        /// <summary>
        /// 属性値：表示ビデオ
        /// </summary>
        public MediaElementVideo? Video
        {
            get => m_Video;
            private set
            {
                SetProperty(ref m_Video, value);
            }
        }

        private ObservableCollection<SensorFileGroup>? m_SensorFileGroups;
        /// <summary>
        /// 属性値：センサーファイル情報リスト
        /// </summary>
        public ObservableCollection<SensorFileGroup>? SensorFileGroups
        {
            get => m_SensorFileGroups;
            private set => SetProperty(ref m_SensorFileGroups, value);
        }

        private ObservableCollection<SensorDatum>? m_SensorDatas;
        /// <summary>
        /// 属性値：センサーデータリスト
        /// </summary>
        public ObservableCollection<SensorDatum>? SensorDatas
        {
            get => m_SensorDatas;
            private set => SetProperty(ref m_SensorDatas, value);
        }

        /// <summary>
        /// A negative value means no group is playing. The constructor, ClearData and
        /// LoadSensorGroups use -1.
        /// </summary>
        private int m_PlayingFileGroupIndex;
        /// <summary>
        /// 属性値：再生中ファイルグループのSensorFilesの順序(index)
        /// （ファイルグループが再生中でない場合、マイナス値を設定）
        /// </summary>
        public int PlayingFileGroupIndex
        {
            get => m_PlayingFileGroupIndex;
            private set
            {
                SetProperty(ref m_PlayingFileGroupIndex, value);
                // PlayingFileGroup is computed from the index and has no backing field, so its
                // change is raised here by hand.
                OnPropertyChanged(nameof(PlayingFileGroup));
            }
        }

        /// <summary>
        /// 属性値：再生中ファイルグループ
        /// （ファイルグループが再生中でない場合、nullを戻す）
        /// </summary>
        public SensorFileGroup? PlayingFileGroup
        {
            get
            {
                // Any index outside 0..Count-1 gives null. For example, -1 after ClearData, or 3
                // when only three groups exist.
                if (m_PlayingFileGroupIndex < 0 || m_PlayingFileGroupIndex >= m_SensorFileGroups!.Count)
                    return null;
                return m_SensorFileGroups[m_PlayingFileGroupIndex];
            }
        }

        /// <summary>
        /// Starts as an empty SensorDatum and is replaced rather than set to null, so readers need
        /// no null check.
        /// </summary>
        private SensorDatum m_CurrentDatum;
        /// <summary>
        /// 属性値：現在走行データ値
        /// </summary>
        public SensorDatum CurrentDatum
        {
            get => m_CurrentDatum;
            private set
            {
                SetProperty(ref m_CurrentDatum, value);
            }
        }

        /// <summary>
        /// Changed only by the constructor and ChangeVideoLayout. The flags computed from it are
        /// notified only by ChangeVideoLayout.
        /// </summary>
        private VideoLayout m_VideoLayout;

        /// <summary>
        /// 属性値：前方左ビデオファイル表示フラグ
        /// </summary>
        public bool IsLeftVideoVisible
        {
            // True for Both and LeftOnly.
            get => m_VideoLayout != VideoLayout.RightOnly;
        }

        /// <summary>
        /// 属性値：後方右ビデオファイル表示フラグ
        /// </summary>
        public bool IsRightVideoVisible
        {
            // Also needs a loaded right-hand file. Video_PropertyChanged re-raises this flag when
            // the video's right-file state changes.
            get => m_VideoLayout != VideoLayout.LeftOnly && Video != null && Video.IsExistFileRight;
        }

        /// <summary>
        /// 属性値：速度計オーバーレイ表示フラグ
        /// </summary>
        public bool IsOverlaySpeedValueVisible
        {
            // && binds tighter than ||, so this reads as (export && option) || !export. Outside
            // export mode it is always true; in export mode it follows IsExportSpeedValue.
            get => IsExportMode && IsExportSpeedValue || !IsExportMode;
        }
        /// <summary>
        /// 属性値：日時オーバーレイ表示フラグ
        /// </summary>
        public bool IsOverlayDateTimeValueVisible
        {
            // Same rule as the speed overlay, driven by IsExportDateTimeValue instead.
            get => IsExportMode && IsExportDateTimeValue || !IsExportMode;
        }

        /// <summary>
        /// 属性値：ビデオ部のズーム表示（２画面パネルが非表示）フラグ
        /// </summary>
        public bool VideoZoomed
        {
            // True for LeftOnly and RightOnly.
            get => m_VideoLayout != VideoLayout.Both;
        }

        /// <summary>
        /// 属性値：ビデオ部の標準表示（２画面パネルが表示）フラグ
        /// </summary>
        public bool VideoNotZoomed
        {
            get => !VideoZoomed;
        }

        /// <summary>
        /// 属性値：グラフ部の表示フラグ
        /// </summary>
        public bool GraphVisible
        {
            // In export mode the graph stays visible even when a single video is zoomed.
            get => IsExportMode || VideoNotZoomed;
        }

        private bool m_AccelerationUpDownVisible;
        /// <summary>
        /// 属性値：上下加速度グラフ線表示オプション
        /// </summary>
        public bool AccelerationUpDownVisible
        {
            get => m_AccelerationUpDownVisible;
            set
            {
                SetProperty(ref m_AccelerationUpDownVisible, value);
            }
        }

        private bool m_AccelerationLeftRightVisible;
        /// <summary>
        /// 属性値：左右加速度グラフ線表示オプション
        /// </summary>
        public bool AccelerationLeftRightVisible

        {
            get => m_AccelerationLeftRightVisible;
            set
            {
                SetProperty(ref m_AccelerationLeftRightVisible, value);
            }
        }

        private bool m_AccelerationFrontRearVisible;
        /// <summary>
        /// 属性値：前後加速度グラフ線表示オプション
        /// </summary>
        public bool AccelerationFrontRearVisible
        {
            get => m_AccelerationFrontRearVisible;
            set
            {
                SetProperty(ref m_AccelerationFrontRearVisible, value);
            }
        }

        private bool m_SpeedVisible;
        /// <summary>
        /// 属性値：速度グラフ線表示オプション
        /// </summary>
        public bool SpeedVisible
        {
            get => m_SpeedVisible;
            set
            {
                SetProperty(ref m_SpeedVisible, value);
            }
        }

        private bool m_RunningVisible;
        /// <summary>
        /// 属性値：走行中範囲表示オプション
        /// </summary>

        public bool RunningVisible
        {
            get => m_RunningVisible;
            set
            {
                SetProperty(ref m_RunningVisible, value);
            }
        }

        /// <summary>
        /// 1 means unscaled; ResetVideoZoomPan returns it to 1 together with a zero pan.
        /// </summary>
        private int m_VideoScaling;
        /// <summary>
        /// 属性値：プレビュービデオ拡大率
        /// </summary>
        public int VideoScaling
        {
            get => m_VideoScaling;
            set
            {
                SetProperty(ref m_VideoScaling, value);
            }
        }

        private double m_VideoPanX;
        /// <summary>
        /// 属性値：プレビュービデオ移動（Ｘ軸・左右）
        /// </summary>
        public double VideoPanX
        {
            get => m_VideoPanX;
            set
            {
                SetProperty(ref m_VideoPanX, value);
            }
        }

        private double m_VideoPanY;
        /// <summary>
        /// 属性値：プレビュービデオ移動（Ｙ軸・上下）
        /// </summary>
        public double VideoPanY
        {
            get => m_VideoPanY;
            set
            {
                SetProperty(ref m_VideoPanY, value);
            }
        }

        private bool m_IsExportMode;
        /// <summary>
        /// 属性値：ビデオファイルへの書出しオプション
        /// </summary>
        public bool IsExportMode
        {
            get => m_IsExportMode;
            set
            {
                SetProperty(ref m_IsExportMode, value);
                // 書き出し可能範囲は読み込み中のビデオ全体
                if (value) SaveViewModel.SetSaveRange(Video!.SourceBegin, Video.SourceBegin + Video.SourceLength);
                // These flags are computed from IsExportMode, so their changes are raised by hand.
                OnPropertyChanged(nameof(IsNotExportMode));
                OnPropertyChanged(nameof(IsOverlaySpeedValueVisible));
                OnPropertyChanged(nameof(IsOverlayDateTimeValueVisible));
                // Runs on every assignment, even with an unchanged value. OpenVideoInGroup relies
                // on that. Needs Application.Current.MainWindow to exist.
                CustomCommands.VideoBoth.Execute(null, Application.Current.MainWindow);
            }
        }

        /// <summary>
        /// 属性値：Playerモード
        /// </summary>
        public bool IsNotExportMode => !IsExportMode && Video!.SourceReady;

        private bool m_IsExportWMV;
        /// <summary>
        /// 属性値：ＷＭＶ変換設定
        /// </summary>
        public bool IsExportWMV
        {
            get => m_IsExportWMV;
            set
            {
                SetProperty(ref m_IsExportWMV, value);
            }
        }

        private bool m_IsExportShagaiEizou;
        /// <summary>
        /// 属性値：社外映像ビデオファイルへの書出しオプション
        /// </summary>
        public bool IsExportShagaiEizou
        {
            // The stored choice is hidden while the left video is hidden, so in the RightOnly
            // layout this reads false even when stored true.
            get => IsLeftVideoVisible && m_IsExportShagaiEizou;
            set
            {
                // Clearing this choice while the other two stored choices are off is refused: the
                // value stays true, so one source is always selected.
                if (!m_IsExportShanaiEizou && !m_IsExportNaigaiEizou && !value)
                {
                    value = true;
                }
                SetProperty(ref m_IsExportShagaiEizou, value);
                OnPropertyChanged("IsOverlayShagaiEizouVisible");
            }
        }

        private bool m_IsExportShanaiEizou;
        /// <summary>
        /// 属性値：社内映像ビデオファイルへの書出しオプション
        /// </summary>
        public bool IsExportShanaiEizou
        {
            get
            {
                // The key is checked again on every read, not cached.
                var isFullInstallationKeyInstalled = CustomCheckPID.IsFullInstallationKeyInstalled();
                // True only when the right video is visible, the key is installed and the stored
                // choice is on.
                return IsRightVideoVisible && isFullInstallationKeyInstalled && m_IsExportShanaiEizou;
            }
            set
            {
                // Same at-least-one rule as the other two export sources.
                if (!m_IsExportShagaiEizou && !m_IsExportNaigaiEizou && !value)
                {
                    value = true;
                }
                // This check runs after the rule above. Without the key the value ends false even
                // when that rule forced it true.
                if (!CustomCheckPID.IsFullInstallationKeyInstalled())
                    value = false;
                SetProperty(ref m_IsExportShanaiEizou, value);
                OnPropertyChanged("IsOverlayShanaiEizou");
            }
        }

        private bool m_IsExportNaigaiEizou;
        /// <summary>
        /// 属性値：社内外映像ビデオファイルへの書出しオプション
        /// </summary>
        public bool IsExportNaigaiEizou
        {
            get
            {
                var isFullInstallationKeyInstalled = CustomCheckPID.IsFullInstallationKeyInstalled();
                // Needs both videos visible, plus the key and the stored choice.
                return (IsLeftVideoVisible && IsRightVideoVisible) && isFullInstallationKeyInstalled && m_IsExportNaigaiEizou;
            }
            set
            {
                // At-least-one rule, checked against the two other stored choices.
                if (!m_IsExportShagaiEizou && !m_IsExportShanaiEizou && !value)
                {
                    value = true;
                }
                // Without the key the stored value is always false, whatever was requested.
                if (!CustomCheckPID.IsFullInstallationKeyInstalled())
                    value = false;
                SetProperty(ref m_IsExportNaigaiEizou, value);
                OnPropertyChanged("IsOverlayNaigaiEizou");
            }
        }

        private bool m_IsExportDateTimeValue;
        /// <summary>
        /// 属性値：日時オーバーレイ表示オプション
        /// </summary>
        public bool IsExportDateTimeValue
        {
            get => m_IsExportDateTimeValue;
            set
            {
                SetProperty(ref m_IsExportDateTimeValue, value);
                // Both overlay flags read the export options, so either option change raises both.
                OnPropertyChanged(nameof(IsOverlaySpeedValueVisible));
                OnPropertyChanged(nameof(IsOverlayDateTimeValueVisible));
            }
        }

        private bool m_IsExportSpeedValue;
        /// <summary>
        /// 属性値：速度計オーバーレイ表示オプション
        /// </summary>
        public bool IsExportSpeedValue
        {
            get => m_IsExportSpeedValue;
            set
            {
                SetProperty(ref m_IsExportSpeedValue, value);
                OnPropertyChanged(nameof(IsOverlaySpeedValueVisible));
                OnPropertyChanged(nameof(IsOverlayDateTimeValueVisible));
            }
        }

        private bool m_IsExportMosaicValue;
        /// <summary>
        /// 属性値：モザイクオーバーレイ表示オプション
        /// </summary>
        public bool IsExportMosaicValue
        {
            get => m_IsExportMosaicValue;
            set
            {
                SetProperty(ref m_IsExportMosaicValue, value);
            }
        }

        /// <summary>
        /// 属性値：ログイン中オプション
        /// </summary>
        public ReactiveProperty<bool> IsLoggingIn { get; set; } = new ReactiveProperty<bool>(false);

        /// <summary>
        /// 属性値：モーダルウィンドウ表示制御用ダイアログとホストのID
        /// </summary>
        public ReactiveProperty<string> MainDialogHostId { get; set; } = new ReactiveProperty<string>("MainDialogHost");

        /// <summary>
        /// 属性値：取得・フィルタグループ単位センサデータ
        /// </summary>
        public List<SensorFileGroup> FilteredGroups { get; private set; } = new List<SensorFileGroup>();

        /// <summary>
        /// 子Model：フォルダメニュー
        /// </summary>
        public TopMenuViewModel TopMenuViewModel { get; private set; } = new TopMenuViewModel();

        /// <summary>
        /// 子Model：フォルダリスト
        /// </summary>
        public FolderViewModel FolderViewModel { get; private set; } = new FolderViewModel();

        /// <summary>
        /// 子Model：センサーファイルリスト
        /// </summary>
        public LocalViewModel LocalViewModel { get; private set; } = new LocalViewModel();

        /// <summary>
        /// 子Model：ExportViewModel
        /// </summary>
        public SaveViewModel SaveViewModel { get; private set; } = new SaveViewModel();

        /// <summary>
        /// Export flags are written straight to their fields. This skips the setters' side effects
        /// (the save range, the VideoBoth command, the key checks and the at-least-one rule) during
        /// construction. The external source starts as the only selected one.
        /// </summary>
        public MainWindowViewModel()
        {
            Video = new MediaElementVideo();
            // Lets changes of the video's source and right-file state reach IsRightVideoVisible;
            // Dispose removes this handler.
            Video.PropertyChanged += Video_PropertyChanged;
            SensorFileGroups = new ObservableCollection<SensorFileGroup>();
            SensorDatas = new ObservableCollection<SensorDatum>();
            // Goes through the property, so PlayingFileGroup is notified as well.
            PlayingFileGroupIndex = -1;
            CurrentDatum = new SensorDatum();
            m_VideoLayout = VideoLayout.Both;
            AccelerationUpDownVisible = true;
            AccelerationLeftRightVisible = true;
            AccelerationFrontRearVisible = true;
            SpeedVisible = true;
            RunningVisible = true;
            VideoScaling = 1;
            VideoPanX = 0;
            VideoPanY = 0;
            m_IsExportMode = false;
            m_IsExportWMV = false;
            m_IsExportSpeedValue = true;
            m_IsExportDateTimeValue = true;
            m_IsExportMosaicValue = false;
            m_IsExportShagaiEizou = true;
            m_IsExportShanaiEizou = false;
            m_IsExportNaigaiEizou = false;

            // Adds the two reactive properties to m_DisposableProperties, the collection kept for
            // disposables, so they are released together with it.
            IsLoggingIn.AddTo(m_DisposableProperties);
            MainDialogHostId.AddTo(m_DisposableProperties);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposes the four child view models and the base, then unhooks the video handler. The
        /// disposing argument is not read.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            TopMenuViewModel.Dispose();
            FolderViewModel.Dispose();
            LocalViewModel.Dispose();
            SaveViewModel.Dispose();
            base.Dispose();
            Video!.PropertyChanged -= Video_PropertyChanged;
        }

        /// <summary>
        /// The switch passes only these two video property changes on, both as a change of
        /// IsRightVideoVisible.
        /// </summary>
        private void Video_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Video.SourceReady):
                case nameof(Video.IsExistFileRight):
                    OnPropertyChanged(nameof(IsRightVideoVisible));
                    break;
            }
        }

        /// <summary>
        /// 指定されたディレクトリのセンサーデータとビデオファイル対リストを作成
        /// </summary>
        /// <param name="foldername">編集対象フォルダ</param>
        /// <param name="index">最初に処理対象とするファイル名のファイル要素（省略時：下限[0]）</param>
        /// <param name="count">処理する最大ファイル数（省略時：上限[9999]）</param>
        /// <returns>グループ化したセンサーファイル情報</returns>
        /// <exception cref="Exception">処理エラー</exception>
        public static List<SensorFileGroup> ScanFolder(string foldername, int index = 0, int count = 9999)
        {
            // Captured once on the calling thread and passed to every TraceUtil call in addFile,
            // including calls made on parallel worker threads.
            var stack = new System.Diagnostics.StackTrace(true);
            var sensorGroups = new List<SensorFileGroup>();
            var files = new List<SensorFile>();
            // Keeps the first non-cryptographic failure. If every file fails, its base message
            // goes into the thrown error.
            var firstException = (Exception?)null;
            // 処理対象のファイル名プレフィックスでフィルタ。
            var fileNames = Directory.GetFiles(AppSettings.FileInput.VideoFolderName.Length > 0 ? Path.Combine(foldername, AppSettings.FileInput.VideoFolderName) : foldername, "*m.mov")
                .OrderBy(t => t);
            // ビデオファイル復号用フォルダのファイル名を生成する。
            // 先頭ファイルを対象候補とする。
            string? decryptFolderPath = null;
            SensorFileGroup group;
            // No matching files, or an index at or past the file count, returns an empty list
            // without throwing.
            if (fileNames.Count() > index)
            {
                // The first file loads alone on the calling thread. If it succeeds, its decrypt
                // folder path is known before the parallel files are constructed, and they receive
                // it.
                if (index == 0)
                {
                    addFile(fileNames.First());
                }
                int processCount = Math.Min(count, fileNames.Count()) - (index == 0 ? 1 : 0);
                // The first file was already tried above when index is 0, whether or not it
                // loaded, so the skip advances past it; the take is one less than the cap to
                // account for that first file. Example: 10 files, count 9999, index 0 gives the
                // first file plus Skip(1).Take(9), so all 10 are read; index 3, count 5 gives
                // Skip(3).Take(5).
                _ = Parallel.ForEach(fileNames.Skip(index == 0 ? 1 : index).Take(processCount), addFile);
            }
            else return sensorGroups;
            // May run on several threads at once. Only the shared list and decryptFolderPath are
            // updated inside the lock on files.
            void addFile(string filename)
            {
                try
                {
                    // decryptFolderPath is whatever has been found so far; it is null until some
                    // file loads.
                    var sensorFile = new SensorFile(filename, decryptFolderPath);
                    lock (files)
                    {
                        files.Add(sensorFile);
                        // Takes the first stored file's DecryptFolderPath once. After that the ??
                        // keeps the same value for all later files.
                        decryptFolderPath = decryptFolderPath ?? files[0].DecryptFolderPath;
                    }
                }
                catch (FileNotFoundException ex)
                {
                    // A missing file is logged and skipped; the scan goes on with the rest.
                    TraceUtil.Warn(stack, "Cannot open video data file '{0}'. {1}", filename, ex.Message);
                    firstException = firstException ?? ex;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    // A decryption failure is rethrown and ends the whole scan. From
                    // Parallel.ForEach it arrives wrapped in an AggregateException; from the first
                    // file it arrives unwrapped.
                    TraceUtil.Warn(stack, "暗号化ビデオファイル「{0}」の復号エラー。{1}", Path.ChangeExtension(filename, "MOV"), ex.Message);
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged with its exception and skipped like a missing
                    // file.
                    TraceUtil.Exception(stack, ex, "Cannot open sensor data file '{0}'.", filename);
                    firstException = firstException ?? ex;
                }
            }
            // The early return already covered folders with no candidates, so reaching here with
            // an empty list means every attempted file failed.
            if (!files.Any())
            {
                TraceUtil.Warn(stack, "Empty folder.");
                throw new Exception(Messages.センサーファイル読込_全ファイル読込失敗.AppendDetailMessage(firstException!.GetBaseException().Message));
            }
            // 取得ファイルをグルーピングする
            group = null!;
            // Carried across files and groups in timestamp order; it is never reset between them.
            bool isOldRunning = false;
            // ビデオファイルをタイムコードの昇順に並び変えてグルーピング・リスト化する。
            foreach (var file in files.OrderBy(f => f.FirstTimeStamp))
            {
                // The first file starts the first group. Its first speed is set to 0 and zero data
                // is added before it.
                if (group == null)
                {
                    file.SensorDatas.First().Speed = 0;
                    file.AddBeforeZeroData();
                    group = new SensorFileGroup(file);
                }
                else if (group.CannotAddFile(file))
                {
                    // A file that cannot join the current group closes it. The group's last datum
                    // becomes not running and zero data is padded after it. The new file then
                    // opens with speed 0 and leading zero data, like the first file.
                    group.Files.Last().SensorDatas.Last().IsRunning = false;
                    group.Files.Last().AddAfterZeroData();
                    sensorGroups.Add(group);
                    file.SensorDatas.First().Speed = 0;
                    file.AddBeforeZeroData();
                    group = new SensorFileGroup(file);
                }
                else
                {
                    // When the boundary data fall in the same second, the two speeds are added and
                    // written to both sides. For example, 12 and 8 both become 20. The file still
                    // starts its own group afterwards.
                    if (group.IsSameSecData(file))
                    {
                        double Speed = group.Files.Last().SensorDatas.Last().Speed + file.SensorDatas.First().Speed;
                        group.Files.Last().SensorDatas.Last().Speed = Speed;
                        file.SensorDatas.First().Speed = Speed;
                    }
                    sensorGroups.Add(group);
                    group = new SensorFileGroup(file);
                }
                foreach (var item in file.SensorDatas)
                {
                    // A datum whose m_iIsRunning is 1 copies the running state of the datum before
                    // it, even across files. For example, true, (1), (1) gives true, true, true.
                    if (item.m_iIsRunning == 1)
                    {
                        item.IsRunning = isOldRunning;
                    }
                    isOldRunning = item.IsRunning;
                }
                // Called only after this file's running flags are settled.
                file.SetFilterTargetFlag();
            }
            // 最終グループも戻り値リストに追加する。
            if (group != null)
                sensorGroups.Add(group);
            return sensorGroups;
        }

        /// <summary>
        /// センサーデータ・センサーファイルグループ・センサーファイル情報の削除
        /// </summary>
        public void ClearData()
        {
            // センサーデータ・センサーファイルグループ・センサーファイル情報の削除
            SensorFileGroups!.Clear();
            // The current collection instances are emptied in place, so anything still holding
            // them sees them empty.
            SensorDatas!.Clear();
            // Assigned through the property, so PlayingFileGroup is notified too.
            PlayingFileGroupIndex = -1;
            // A fresh empty datum keeps CurrentDatum non-null after clearing.
            CurrentDatum = new SensorDatum();
        }

        /// <summary>
        /// センサーデータ・センサーファイルグループ・センサーファイル情報の登録
        /// </summary>
        /// <param name="groups">ファイルグループ情報リスト</param>
        public void LoadSensorGroups(IEnumerable<SensorFileGroup> groups)
        {
            // Empties the old collections before new instances replace them.
            ClearData();
            SensorFileGroups = SensorFileGroup.ToObservableSensorFileGroups(groups);
            // Data are flattened in group, then file, then datum order. For ScanFolder output that
            // order follows the files' first timestamps.
            SensorDatas = new ObservableCollection<SensorDatum>(
                SensorFileGroups.SelectMany(g => g.Files).SelectMany(f => f.SensorDatas)
                );
            Logger.Log(TraceUtil.CreateInfoLogEvent($"センサーファイル数：{SensorFileGroup.GetFileCount(groups)}, センサーデータ数：{SensorDatas.Count}"));
            // The throw comes after the groups are stored. The new groups stay loaded with index
            // -1 and the empty datum set by ClearData.
            if (!SensorDatas.Any())
                throw new InvalidDataException("センサーデータが記録されていません");
            PlayingFileGroupIndex = -1;
            // Playback state starts at the earliest datum with no group open.
            CurrentDatum = SensorDatas.First();
        }

        /// <summary>
        /// センサーデータ・センサーファイルグループ・センサーファイル情報の取得
        /// </summary>
        /// <param name="groups">ファイルグループ情報リスト</param>
        public List<SensorDatum> GetSensorDatas(IEnumerable<SensorFileGroup> groups)
        {
            // Same group, file, datum flattening as LoadSensorGroups, but no view model state is
            // touched; the caller gets a new list.
            ObservableCollection<SensorDatum> sensorDatas = new ObservableCollection<SensorDatum>(
                new ObservableCollection<SensorFileGroup>(groups).SelectMany(g => g.Files).SelectMany(f => f.SensorDatas)
                );
            // A group list that holds no data at all throws instead of returning an empty list.
            if (!sensorDatas.Any())
                throw new InvalidDataException("センサーデータが記録されていません");
            return sensorDatas.ToList();
        }

        /// <summary>
        /// 指定の年月日時刻を経過した走行データが記録されたグループのインデックスを戻す
        /// </summary>
        /// <param name="dateTime">年月日時刻</param>
        /// <param name="choiceDirection">「次」を優先する場合は Direction.Next 、「前」を優先する場合は Direction.Previousを設定</param>
        /// <returns>走行データグループのインデックス</returns>
        public int GetFileGroupIndex(DateTime dateTime, Direction choiceDirection)
        {
            // Starts at -1 so the pre-increment gives the index of the group being tested.
            // nextGroup is left as the successor of the matched group.
            int targetGroupIndex = -1;
            SensorFileGroup? nextGroup = null;
            // First always matches the last group, because a missing next group returns true. A
            // time before every group resolves to the first group, and a time after every group
            // to the last group. An empty list throws.
            var targetGroup = SensorFileGroups!.First(group =>
            {
                ++targetGroupIndex;
                nextGroup = SensorFileGroups!.ElementAtOrDefault(targetGroupIndex + 1);
                if (nextGroup == null)
                    return true;
                // ファイルの切れ目時刻の場合は、指定の選択肢を優先して戻す
                return (targetGroupIndex == 0 || dateTime >= group.FirstTimeStamp) &&
                    (dateTime <= group.LastTimeStamp || dateTime < nextGroup.FirstTimeStamp);
            });
            // ElementAtOrDefault(-1) gives null, so the first group never steps back.
            var previousGroup = SensorFileGroups!.ElementAtOrDefault(targetGroupIndex - 1);
            // At a gap the direction picks the side. Take groups A 10:00–10:10 and B 10:20–10:30.
            // For 10:15, First matches A; Next moves to B (index 1), while Previous stays on A
            // because A has no previous group.
            if ((choiceDirection == Direction.Next) && nextGroup != null &&
                dateTime >= targetGroup.LastTimeStamp && dateTime <= nextGroup.FirstTimeStamp)
            {
                ++targetGroupIndex;
            }
            else if ((choiceDirection == Direction.Previous) && previousGroup != null &&
                dateTime >= previousGroup.LastTimeStamp && dateTime <= targetGroup.FirstTimeStamp)
            {
                --targetGroupIndex;
            }
            return targetGroupIndex;
        }

        /// <summary>
        /// 指定の年月日時刻から直前のセンサーデータを戻す
        /// </summary>
        /// <param name="dt">年月日時刻</param>
        /// <returns>走行データ</returns>
        public SensorDatum GetNearestDatum(DateTime dt)
        {
            // Takes the last datum at or before dt in list order, which is the nearest earlier one
            // while the list is in time order. A time before every datum gives a new empty
            // SensorDatum, not null.
            return SensorDatas!.LastOrDefault(d => d.TimeStamp <= dt) ?? new SensorDatum();
        }

        /// <summary>
        /// 指定の年月日時刻から直前のセンサーデータの内容を変数値に設定する
        /// </summary>
        /// <param name="dt">年月日時刻</param>
        public void UpdateCurrentDatum(DateTime dt)
        {
            // Assigned through the property so bound views refresh on each playback time.
            CurrentDatum = GetNearestDatum(dt);
        }

        /// <summary>
        /// 指定ファイルグループのビデオファイルを開く
        /// </summary>
        /// <param name="index">ビデオファイルグループのインデックス</param>
        /// <exception cref="Exception">処理エラー</exception>
        public void OpenVideoInGroup(int index)
        {
            // Reopening the group that is already open does nothing. A failed open leaves the
            // index on its group but closes the video (SourceReady false), so that group can be
            // opened again.
            if (PlayingFileGroupIndex == index && Video!.SourceReady)
                return;
            // ビデオ変数値の初期化
            PlayingFileGroupIndex = -1;
            // An index past the end falls back to the first group.
            if (index >= SensorFileGroups!.Count)
                index = 0;
            // The group must hold at least one file; its first file is the one opened.
            var firstFile = SensorFileGroups![index].Files[0];
            TraceUtil.OperationInfo(new System.Diagnostics.StackTrace(true), "ビデオファイルを開きます…　センサーファイル：{0}", firstFile.SensorFileInfo.Name);
            // Set before the open is tried, so PlayingFileGroup names this group during loading
            // and after a failure.
            PlayingFileGroupIndex = index;
            try
            {
                // The following group is passed as well, or null when this is the last group.
                SensorFileGroups![index].DecryptVideoFile(SensorFileGroups.ElementAtOrDefault(index + 1));
                Video!.SetSource(firstFile);
            }
            catch (Exception)
            {
                // Any failure closes the video and is rethrown to the caller. SourceReady is then
                // false, so the early return above lets the same group be tried again.
                Video!.Close(true, true, true);
                throw;
            }
            finally
            {
                // Assigning IsExportMode its own value runs the setter: the notifications for the
                // export-dependent flags and the VideoBoth command. The save range is skipped
                // because the value is false.
                if (!IsExportMode)
                    IsExportMode = IsExportMode;
            }
        }

        /// <summary>
        /// 指定のビデオレイアウトを設定する
        /// </summary>
        /// <param name="layout">ビデオレイアウト情報</param>
        public void ChangeVideoLayout(VideoLayout layout)
        {
            // Every layout change also resets zoom and pan, then raises each flag computed from
            // the layout.
            m_VideoLayout = layout;
            ResetVideoZoomPan();
            OnPropertyChanged(nameof(IsLeftVideoVisible));
            OnPropertyChanged(nameof(IsRightVideoVisible));
            OnPropertyChanged(nameof(VideoZoomed));
            OnPropertyChanged(nameof(VideoNotZoomed));
            OnPropertyChanged(nameof(GraphVisible));
        }

        /// <summary>
        /// ビデオ変数値の初期化
        /// </summary>
        public void ResetVideoZoomPan()
        {
            // Same values as the constructor: scale 1 and no pan on either axis.
            VideoScaling = 1;
            VideoPanX = 0;
            VideoPanY = 0;
        }
    }
}
