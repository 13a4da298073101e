/*
 * Code-behind for the main window that ties a MainWindowViewModel to the video players, map,
 * export options, SD-card copy grid and command buttons. The constructor builds the view model
 * after InitializeComponent, subscribes to video, folder and message-broker events, sets the
 * export and map defaults, and starts a DispatcherTimer whose ticks drive rewinding through
 * rewind_seek. The SD-copy path goes from the grid's per-row flags to a list of groups, then a
 * folder dialog, then a modal progress window whose callback reports the result on the UI thread.
 * Closing can run more than once: it first awaits the external service stop, and it waits while a
 * command is running. Only after that does it stop and dispose the video.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using VALTELIN.Properties;
using VALTELIN.ViewModels;
using CommonOpenFileDialog = Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog;
using System.Net.NetworkInformation;
using NLog;
using CommonFileDialogResult = Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridSortingEventArgs = System.Windows.Controls.DataGridSortingEventArgs;
using DataGridSortingEventHandler = System.Windows.Controls.DataGridSortingEventHandler;
using Grid = System.Windows.Controls.Grid;
using MessageBox = System.Windows.MessageBox;
using Message = VALTELIN.ViewCommon.Message;
using Orientation = System.Windows.Controls.Orientation;
using VALTELIN.Common;
using VALTELIN.Views;
using VALTELIN.Models;
using VALTELIN.Extensions;
using VALTELIN.Controls;
using System.Linq;
using VALTELIN.ViewCommon;
using VALTELIN.Rpc.Services;
using System.ComponentModel;
using System.Windows.Controls;
using System.Reactive;
using System.Diagnostics;
using System.IO;
using VALTELIN.Settings;

namespace VALTELIN
{
    using System.Reactive.Linq;
    using System.Resources;
    using IApplicationContext = System.Collections.Generic.IDictionary<string, object>;

    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : MetroWindow, IDisposable
	{
		#region Properties

		/// <summary>
		/// ViewModel (ビューモデル)
		/// </summary>
		internal MainWindowViewModel ViewModel
		{
			// Backed by the ViewModelProperty dependency property, so reads and writes go through
			// the WPF property system; the private setter leaves assignment to this class, which
			// the constructor does.
			get { return (MainWindowViewModel)GetValue(ViewModelProperty); }
			private set { SetValue(ViewModelProperty, value); }
		}
		private string ZipPass = "";

		/// <summary>
		/// API認証エラーメッセージ
		/// </summary>
		private string CantDecryptVideoMessage
		{
			get
			{
				// With an online authentication URL configured the plain cannot-decrypt text is
				// returned; with none configured the variant tied to password setup is returned
				// instead.
				if (!string.IsNullOrEmpty(OnLineServer.UrlOfPlayOnLineAuthentication))
				{
					return Messages.ビデオ_復号不可;
				}
				else
				{
					return Messages.ビデオ_復号不可_パスワード設定;
				}
			}
		}
		/// <summary>
		/// T･Maakeか
		/// </summary>
		private bool IsTmy
		{
			get
			{
				// Decided by the first file of the first group only; a null m_AllGroups yields
				// false through the null-conditional and the ?? fallback.
				return m_AllGroups?[0].Files[0].IsTmy ?? false;
			}
		}
		/// <summary>
		/// スロー再生中か
		/// </summary>
		private bool IsSlow
		{
			get
			{ 
				// True only when a source is loaded and the rate is exactly 0.5 or 0.25; for
				// example a rate of 1.0 or 2.0, or any rate with no source ready, gives false.
				return (ViewModel.Video.SourceReady && new[] { 0.5, 0.25 }.Contains(ViewModel.Video.SpeedRate));
			}
		}
		/// <summary>
		/// 再生中のグループがフィルター後の先頭グループ(T･Maakeではグループ区別せず)
		/// かつビデオ前半部=先頭を再生中か
		/// </summary>
		private bool IsFilteredFirstVideoFirst
		{
			get
			{ return IsFilteredFirstVideo && m_PausePosition == PausePositionKind.BeginOfVideo; }
		}
		/// <summary>
		/// 再生中のグループがフィルター後の先頭グループか
		/// (SMS:フィルター再生時のみ)
		/// </summary>
		private bool IsFilteredFirstVideo
		{
			// Reference comparison; because FilteredFirstGroup falls back to the playing group
			// when the filtered list is empty, an empty filter makes this true.
			get { return ViewModel.PlayingFileGroup == FilteredFirstGroup; }
		}
		/// <summary>
		/// フィルター後先頭グループ
		/// </summary>
		private SensorFileGroup FilteredFirstGroup
		{
			get 
			{
				// An empty FilteredGroups returns the playing group itself, so the first/last
				// checks never compare against null here.
				return ViewModel.FilteredGroups.FirstOrDefault() ?? ViewModel.PlayingFileGroup;
			}
		}
		/// <summary>
		/// 再生中のグループがフィルター後の最終グループ(T･Maakeではグループ区別せず)
		/// かつビデオ後半部=終了を再生中か
		/// </summary>
		private bool IsFilteredLastVideoLast
		{
			// Combines the group check with m_PausePosition, so it is true only while the last
			// filtered group is at EndOfVideo.
			get { return IsFilteredLastVideo && m_PausePosition == PausePositionKind.EndOfVideo; }
		}
		/// <summary>
		/// 再生中のグループがフィルター後の最終グループか
		/// (SMS:フィルター再生時のみ)
		/// </summary>
		private bool IsFilteredLastVideo
		{
			get { return ViewModel.PlayingFileGroup == FilteredLastGroup; }
		}
		/// <summary>
		/// フィルター後最終グループ
		/// </summary>
		private SensorFileGroup FilteredLastGroup
		{
			get
			{
				// Same fallback as FilteredFirstGroup: with no filtered groups the playing group
				// counts as both first and last.
				return ViewModel.FilteredGroups.LastOrDefault() ?? ViewModel.PlayingFileGroup;
			}
		}

		/// <summary>
		/// VideoBorderに設定しているDefaultの高さを保持。
		/// サイドによっては他の幅からAspect比で求めるが、最大時はDefault値となる。
		/// </summary>
		private int VideoBaseHeight = 349;
		#endregion
		#region Field

		/// <summary>
		/// 更新中状態であることを表します。
		/// </summary>
		private bool m_IsVideoDragging; // 再生位置の移動中の場合、真
		/// <summary>
		/// Drag start point and the video state captured before a drag; the constructor resets them
		/// to the origin and Stopped, and the stop paths in rewind_seek and PositionTimer_Tick
		/// refresh the saved state.
		/// </summary>
		private Point m_VideoDraggingPoint;
		private VideoState m_PreDragVideoState;

		/// <summary>
		/// グラフの時間軸モデル
		/// </summary>
		private OxyPlot.Axes.DateTimeAxis m_TimeLineAxisModel;

		/// <summary>
		/// ビデオ再生位置タイマ
		/// </summary>
		private DispatcherTimer m_PositionTimer;

		/// <summary>
		/// ビデオ巻き戻し
		/// </summary>
		private bool m_Rewind;

		/// <summary>
		/// ビデオ逐次送り
		/// </summary>
		private bool m_Step;

		/// <summary>
		/// ビデオ逐次戻し
		/// </summary>
		private bool m_StepBack;

		/// <summary>
		/// フォルダ内の全グループリスト
		/// </summary>
		private List<SensorFileGroup> m_AllGroups;

		/// <summary>
		/// フォルダ内の全グループリスト
		/// </summary>
		private List<SensorFileGroup> m_AllGroups_backup;

		/// <summary>
		/// ビデオフォルダの残りのファイルの読込（OnScanCompleted）の終了
		/// </summary>
		private Task m_ScanCompleted;
		/// <summary>
		/// ビデオファイル等が見つからなかったとき表示されるメッセージ
		/// </summary>
		private readonly string m_InvalidFolderWarning;

		/// <summary>
		/// ビデオファイル等が見つからなかった(ローカル)ときに表示されるメッセージ
		/// </summary>
		private readonly string m_LocalFolderWarning;
		#endregion

		#region PlayControlCommands

		/// <summary>
		/// コマ送り再生の状態を表します。
		/// </summary>
		int PlayStep;

		/// <summary>
		/// ドラッグ時の日付時刻
		/// </summary>
		DateTime CurDraggingTime;

		/// <summary>
		/// ドラッグ時の秒表示
		/// </summary>
		bool IsSecond;

		/// <summary>
		/// ドラッグ時の日付時刻の表示有無
		/// </summary>
		System.Windows.Visibility DraggingVisible;
		#endregion
		#region DecryptFolder
		/// <summary>
		/// 復号したビデオファイルを置くフォルダー
		/// </summary>
		string m_FolderDecryptFolderPath;

		/// <summary>
		/// 復号したビデオファイルを置くフォルダー
		/// </summary>
		string m_LocalDecryptFolderPath;

		/// <summary>
		/// 過去に使用を終了した復号フォルダーのパスのリスト
		/// </summary>
		List<string> m_UnusedDecryptFolderPaths = new List<string>();
		#endregion
		#region MosaicBorder
		/// <summary>
		/// モザイクボーダーリスト
		/// </summary>
		private List<MosaicBorder> m_MosaicBorders = new List<MosaicBorder>();
		#endregion

		#region Video Part
		/// <summary>
        /// ビデオ表示部分の幅に対する高さの比率（アスペクト比）。
        /// 加速度表示なし時は、この比率も正しいが、表示ありの場合、実質的に正しくないビアスがかかる。
        /// そのときの比は、m_VideoBorderAspectRatioをVideoBorder.Actualの値から求められたアスぺクト比で上書きして
        /// 使われる。
        /// </summary>
        private double m_VideoBorderAspectRatio;

		/// <summary>
		/// 巻き戻し地点
		/// </summary>
		private PausePositionKind m_PausePosition;

		/// <summary>
		/// 再生禁止状態
		/// </summary>
		private PlayInhibitState m_PlayInhibitState;

		#region SdFileCopy

		/// <summary>
		/// 禁止状態でないときに開始するため初期化
		/// </summary>
		static bool prevExportMovieIsEnabled = false;
		#endregion
		#endregion

		#region Controller
		/// <summary>
		/// 外部通信用のサービスをもっているオブジェクト。
		/// </summary>
		ServiceManager m_ServiceManager = new ServiceManager();
		#endregion

		#region map part

		/// <summary>
		/// 地図に表示されているセンサ連携点リスト
		/// </summary>
		private List<MapPoints> m_sensorsList = new List<MapPoints>();
		System.Windows.Shapes.Path waku = new System.Windows.Shapes.Path();
		System.Windows.Media.RectangleGeometry rectangleGeometry = new System.Windows.Media.RectangleGeometry();
		#endregion

		#region SdFileCopy
		/// <summary>
		/// Kept as a field because the completion callback reads its Value after the copy ends to
		/// tell an interruption from a failure.
		/// </summary>
		SdFileCopyProgressWindow sdFileCopy;
		#endregion

		#region ExportMovie
		private ExportProgressWindow m_progress;
		/// <summary>
		/// ドラッグ開始ポイント
		/// </summary>
		Point dragBeginPoint;
		/// <summary>
		/// ドラッグエンドポイント
		/// </summary>
		Point dragEndPoint;
		/// <summary>
		/// Set true whenever thumb_canvas is shown and false whenever it is hidden by the WMV and
		/// mosaic checkbox handlers.
		/// </summary>
		bool IsThumbMode;
		DoubleCollection dc;
		#endregion
		/// <summary>
		/// Initializes a new instance of the <see cref="MainWindow"/> class.
		/// </summary>
		public MainWindow()
        {
			// Window is maximized before the components are built, so the first layout already
			// uses the full screen size.
			this.WindowState = WindowState.Maximized;
			TraceUtil.Trace(new StackTrace(true));
			InitializeBaseMap();
            // データコンテキストのセットより前に行う必要があります。
            this.InitializeComponent();

            // Drag state and time axis are reset before the view model exists, so no handler sees
            // stale values.
            m_IsVideoDragging = false;
			m_PreDragVideoState = VideoState.Stopped;
			m_VideoDraggingPoint = new Point(0,0);
			m_TimeLineAxisModel = null;

			// Created after InitializeComponent so MediaElementLeft and MediaElementRight already
			// exist when handed to Video.Initialize.
			this.ViewModel = new MainWindowViewModel();
            ViewModel.Video.Initialize(this, MediaElementLeft, MediaElementRight);
			// Each time the player reports a new time, the view model's current datum is updated
			// first and the on-screen indicators are refreshed after it.
			ViewModel.Video.TimeChanged += (DateTime t) =>
			{
				// Updates element's position automatically
				ViewModel.UpdateCurrentDatum(t);
				this.UpdateIndicators();
			};
			ViewModel.Video.Completed += this.Video_Completed;
			ViewModel.Video.PlayFailed += this.Video_PlayFailed;
			// Folder and local views raise their play commands through reactive subscriptions, so
			// starting playback from either list lands in the matching handler here.
			ViewModel.FolderViewModel.PlayCommand.Subscribe(this.Folder_PlayCommandExecuted);
			ViewModel.LocalViewModel.PlayCommand.Subscribe(this.Local_PlayCommandExecuted);
			// One Message instance is shared by the save view model and, further down, by the
			// behavior report view model.
			Message m = new Message(this);
			ViewModel.SaveViewModel.Message = m;
			// Export defaults: WMV and mosaic off, speed and date-time export on, and of the three
			// video options only IsExportShagaiEizou selected.
			ViewModel.IsExportWMV = false;
			ViewModel.IsExportSpeedValue = true;
			ViewModel.IsExportDateTimeValue = true;
			ViewModel.IsExportMosaicValue = false;
			ViewModel.IsExportShagaiEizou = true;
			ViewModel.IsExportShanaiEizou = false;
			ViewModel.IsExportNaigaiEizou = false;
			// These handlers keep thumb_canvas and IsThumbMode in step with the mosaic and WMV
			// checkboxes.
			ChkMosaic.Unchecked += ChkMosaic_Unchecked;
			ChkMosaic.Checked += ChkMosaic_Checked;
			WmvExport.Unchecked += WmvExport_Unchecked;
			WmvExport.Checked += WmvExport_Checked;


			#region sensor export(map part)
			// IsChecked is set before the Checked handler is attached, so this initial true does
			// not run MapCenterEnable_Checked.
			MapCenterEnable.IsChecked = true;
			MapCenterEnable.Checked += MapCenterEnable_Checked;
			// Handlers are attached after IsChecked is set to false, and the event is raised by
			// hand. Since IsChecked is false the UncheckedEvent is chosen, so
			// MapTracksEnable_Unchecked runs once and hides the track layer.
			MapTracksEnable.IsChecked = false;
			MapTracksEnable.Checked += MapTracksEnable_Checked;
			MapTracksEnable.Unchecked += MapTracksEnable_Unchecked;
			MapTracksEnable.RaiseEvent(new RoutedEventArgs(MapTracksEnable.IsChecked == true
				? ToggleButton.CheckedEvent
				: ToggleButton.UncheckedEvent));
			#endregion
			ViewModel.TopMenuViewModel.BehaviorReportViewModel.Message = m;
			// The copy-flag column stays hidden until the copy checkbox is checked in
			// SdFileCopyEnable_Checked.
			details.Columns[0].Visibility = System.Windows.Visibility.Hidden;
			MapVisible();
			// CheckInternetStatus hands its result to the UI through Dispatcher.Invoke, so this
			// handler can run on whatever thread raises the network event.
			NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(OnNetworkAvailabilityChanged);
			// 地図レイヤー適用
			this.xamlmap.MapLayer = new VALTELIN.ViewModel.MapLayers().CurrentMapLayer;
			// Fixed initial location used for the map center, target center and marker; the marker
			// is placed there but left hidden.
			double lati = 35.681688;
			double longi = 139.764633;
			this.xamlmap.ZoomLevel = 16;
			this.xamlmap.Center = new MapControl.Location(lati, longi);
			this.xamlmap.TargetCenter = new MapControl.Location(lati, longi);
			MapControl.MapPanel.SetLocation(this.xamlmapmarker, new MapControl.Location(lati, longi));
			this.xamlmapmarker.Visibility = System.Windows.Visibility.Hidden;
			this.xamlmaptracks.Children.Clear(); //（集めたstart - goalの線はすべて消す）
			// Dialog requests from the message broker are routed to ShowDialogAsync.
			this.ViewModel.IsDisposeGlobalMessageBroker = true;
			this.ViewModel.MessageBroker.Subscribe<ActionMessage<DialogId>>(this.ShowDialogAsync);
			// Each tick calls PositionTimer_Tick, which steps back by RewindBackMilliseconds while
			// m_Rewind is set; with a 100 ms period and a 500 ms back step, for example, the
			// position drops 500 ms every 100 ms.
			m_PositionTimer = new DispatcherTimer(DispatcherPriority.Normal)
			{
				Interval = TimeSpan.FromMilliseconds(AppSettings.FileInput.RewindPeriodMilliseconds)
			};
			m_PositionTimer.Tick += this.PositionTimer_Tick;
			m_Rewind = false;
			m_Step = false;
			m_StepBack = false;

			m_InvalidFolderWarning = $"{AppSettings.FileInput.DefaultVideoFolderName}が含まれているフォルダーを選択してください。";
			m_LocalFolderWarning = $"解析ソフト再生形式ファイルが含まれているフォルダーを選択してください。";
			// The service manager is started only under ExternalControl, and MetroWindow_Closing
			// stops it under the same condition.
			if (AppArgument.Value.ExternalControl)
			{
				m_ServiceManager.Start();
			}
        }

		#region sensor export(map part)
		/// <summary>
		/// 地図センサ地点表示チェックON時
		/// </summary>
		private void MapCenterEnable_Checked(object sender, RoutedEventArgs e)
		{
			// Re-centers the map on wherever the marker currently sits.
			xamlmap.Center = MapControl.MapPanel.GetLocation(xamlmapmarker);
		}
		/// <summary>
		/// 地図移動軌跡表示チェックON時
		/// </summary>
		private void MapTracksEnable_Checked(object sender, RoutedEventArgs e)
		{
			this.xamlmaptracks.IsEnabled = true;
			this.xamlmaptracks.Visibility = Visibility.Visible;
		}
		/// <summary>
		/// 地図移動軌跡表示チェックOFF時
		/// </summary>
		private void MapTracksEnable_Unchecked(object sender, RoutedEventArgs e)
		{
			this.xamlmaptracks.IsEnabled = false;
			this.xamlmaptracks.Visibility = Visibility.Hidden;
		}
		#endregion

		#region sd card files copy
		/// <summary>
		/// チェックボックス（コピー有無）のチェック
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void SdFileCopyEnable_Checked(object sender, RoutedEventArgs e)
		{
			// Acts only when the grid's Tag holds a VideoFileData; other grid contents leave the
			// checkbox without effect.
			if (details.Tag is VideoFileData)
			{
				if (((System.Windows.Controls.CheckBox)sender).IsChecked.Value)
				{
					// Entering copy mode shows the copy column and run button, disables the other
					// tabs, export and folder selection, and pauses playback.
					details.Columns[0].Visibility = System.Windows.Visibility.Visible; //コピー有無列表示
					this.SdFileCopyExecute.Visibility = System.Windows.Visibility.Visible; //部分実行ボタン表示

					this.Local.IsEnabled = false;
					this.Tizu.IsEnabled = false;

					// The current ExportMovie enabled state is saved in the static field before
					// disabling it, so unchecking can restore it instead of forcing it on.
					prevExportMovieIsEnabled = this.ExportMovie.IsEnabled;
					this.ExportMovie.IsEnabled = false;
					this.SelectSdFolder.IsEnabled = false;

					PauseWithButtonVisible();
				}
				else
				{
					details.Columns[0].Visibility = System.Windows.Visibility.Hidden; //コピー有無列非表示
					this.SdFileCopyExecute.Visibility = System.Windows.Visibility.Hidden; //部分実行ボタン非表示

					this.Local.IsEnabled = true;
					this.Tizu.IsEnabled = true;
					// Restores the state saved on check; the static field starts false, so an
					// uncheck with no earlier check leaves export disabled.
					this.ExportMovie.IsEnabled = prevExportMovieIsEnabled;
					this.SelectSdFolder.IsEnabled = true;
				}
			}
		}
		/// <summary>
		/// チェックボックス（コピー有無）ヘッダチェック
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void SdFileCopyEnableHeader_Checked(object sender, RoutedEventArgs e)
		{
			if (details.Tag is VideoFileData)
			{
				//チェックON(Header)
				bool IsFileCopy = ((System.Windows.Controls.CheckBox)sender).IsChecked.Value;
				for (int i = 0; details.Items.Count > i; i++)
				{
					var rowData =details.Items[i] as VideoFileData; //行のレコードを取得
					rowData.コピー有無.Value=IsFileCopy;
				}
				var view = System.Windows.Data.CollectionViewSource.GetDefaultView(details.ItemsSource);
				view.Refresh(); //個別に呼び出すときには、このようにViewを再評価する必要がある
			}
		}
		/// <summary>
		/// Builds the list of checked groups, asks for a target folder and runs the modal copy
		/// window. The finally block resets m_PlayInhibitState to None on every exit, including the
		/// early return and a cancelled dialog.
		/// </summary>
		private void SdFileCopyExecute_Clicked(object sender, RoutedEventArgs e)
		{
			try
			{
				if (details.Tag is VideoFileData)
				{
					//チェックONの行の行を取得
					var copylist = new List<SensorFileGroup>();
					for (int i = 0; details.Items.Count > i; i++)
					{
						var rowData = details.Items[i] as VideoFileData; //行のレコードを取得
						if (rowData.コピー有無.Value)
						{
							// The row keeps the index of its group in the list it was built from,
							// so sorting or filtering the grid does not change which group is taken.
							copylist.Add((m_AllGroups_backup ?? m_AllGroups)[rowData.index]);
						}
					}

					// Nothing checked: a message is shown and the method returns before any dialog
					// opens.
					if (copylist.Count == 0)
					{
						MessageBox.Show("ファイルが1つも選択されていません。");
						return;
					}
					using (CommonOpenFileDialog dlg = new CommonOpenFileDialog())
					{
						dlg.Title = "バックアップ先のフォルダを指定してください";
						dlg.IsFolderPicker = true;
						dlg.AllowNonFileSystemItems = false;
						dlg.Multiselect = false;
						// Folder picking starts at the user's Personal special folder.
						dlg.InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        // Any result other than Ok skips the copy.
                        if ((dlg.ShowDialog()) == CommonFileDialogResult.Ok)
                        {
                            string directory = dlg.FileName;

                            // The completion callback gets a success flag and runs its reporting
                            // through m_dispatcher at Background priority, so the message boxes
                            // are owned by the UI thread.
                            sdFileCopy = new SdFileCopyProgressWindow(copylist, directory, (result) =>
                            {
                                m_dispatcher.Invoke(DispatcherPriority.Background, (System.Windows.Forms.MethodInvoker)delegate ()
                                {
                                    try
                                    {
                                        // Pauses the dispatcher thread for 500 ms before the
                                        // result message appears.
                                        System.Threading.Thread.Sleep(500);
                                    }
                                    catch { }
                                    // Outcome order: success first; otherwise a progress Value of
                                    // exactly 100 is reported as interrupted, and any other value
                                    // as a failure, e.g. false with Value 40 shows the error box.
                                    if (result) { MessageBox.Show(this, "バックアップが完了しました。", "情報", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                                    if (sdFileCopy.Value == 100)
                                    {
                                        MessageBox.Show(this, @"バックアップを中断しました。", "情報", MessageBoxButton.OK, MessageBoxImage.Information); return;
                                    }
                                    MessageBox.Show(this, @"バックアップに失敗しました。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error); return;
                                });
                            });
                            // Modal, so the handler and its finally block wait until the progress
                            // window closes.
                            sdFileCopy.ShowDialog();
                        }
                    }
                }
            }
            finally
            {
                m_PlayInhibitState = PlayInhibitState.None;
            }
        }

		#endregion
		/// <summary>
		/// Turning WMV off hides and disables the mosaic canvas whatever the mosaic checkbox says.
		/// </summary>
		private void WmvExport_Unchecked(object sender, RoutedEventArgs e)
		{
			//mos不可
			this.thumb_canvas.IsEnabled = false;
			this.thumb_canvas.Visibility=Visibility.Hidden;
			IsThumbMode = false;
		}

		/// <summary>
		/// Turning WMV on shows the canvas only when the mosaic checkbox is also checked.
		/// </summary>
		private void WmvExport_Checked(object sender, RoutedEventArgs e)
		{
			//mos可
			if (this.ChkMosaic.IsChecked == true)
			{
				this.thumb_canvas.IsEnabled = true;
				this.thumb_canvas.Visibility = Visibility.Visible;
				IsThumbMode = true;
			}
		}

		private void ChkMosaic_Unchecked(object sender, RoutedEventArgs e)
		{
			this.thumb_canvas.IsEnabled = false;
			this.thumb_canvas.Visibility = Visibility.Hidden;
			IsThumbMode = false;
		}

		/// <summary>
		/// Checking mosaic shows the canvas without looking at the WMV checkbox.
		/// </summary>
		private void ChkMosaic_Checked(object sender, RoutedEventArgs e)
		{
			this.thumb_canvas.IsEnabled = true;
			this.thumb_canvas.Visibility = Visibility.Visible;
			IsThumbMode = true;
		}

		private void MapVisible()
		{
			//インターネット接続の状況によって地図の位置を変える
			CheckInternetStatus((bool internetStatus) =>
				{
					if (internetStatus == true)
					{
						xamlmapscale.Visibility = Visibility.Visible;
						this.xamlmapcopyright.Visibility = Visibility.Visible;
						this.xamlmaplabel.Visibility = Visibility.Hidden;
					}
					else
					{
						xamlmapscale.Visibility = Visibility.Hidden;
						this.xamlmapcopyright.Visibility = Visibility.Hidden;
						this.xamlmaplabel.Visibility = Visibility.Visible;
					}
				}
			);
		}
		private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
		{
			MapVisible();
		}

		/// <summary>
		/// Runs the check on a thread pool task and hands the true/false result to callbackFunc on
		/// the UI thread.
		/// </summary>
		private void CheckInternetStatus(OnInternetResult callbackFunc)
		{
			Task.Run(() =>
			{
				bool internetResult=false;
				try
				{
					//インターネットに接続されているかを確認
					string url = "http://www.google.co.jp"; //Google
					CustomWebClient wc = new CustomWebClient();
					string source = wc.DownloadString(url);
					// Any non-empty page counts as connected; an exception or empty reply leaves
					// internetResult false.
					if (source !=null && source.Length>0)//Internet接続が可能な場合                
					{
						internetResult = true;
					}
				}
				catch
				{
					//インターネット接続が不可能な場合
				}
				{
					// execute callbackFunc in UI
					Dispatcher.Invoke(() =>
					{
						// Invoke waits until the callback has run on the UI thread before the task
						// ends.
						callbackFunc(internetResult);
					});
				}
			});
		}

		#region IDispose Implement

		/// <summary>
		/// リソースを破棄します。
		/// </summary>
		public void Dispose()
        {
             // Delegates to the Dispose(bool) overload with true; MetroWindow_Closed calls this
             // when the window closes.
             Dispose(true);
        }
		#endregion
		/// <summary>
		/// Only the BehaviorReport id builds a dialog, which is shown in the host named by
		/// MainDialogHostId and awaited until it closes.
		/// </summary>
		public async Task ShowDialogAsync(ActionMessage<DialogId> showDialogMessage)
		{
			MaterialDialog dialog = null;
			if (showDialogMessage.Argument == DialogId.BehaviorReport)
			{
				dialog = new BehaviorReport(this.ViewModel.TopMenuViewModel.BehaviorReportViewModel);
			}
			await this.ShowMaterialDialogAsync(dialog, this.ViewModel.MainDialogHostId.Value);
		}

		/// <summary>
		/// 巻戻し処理
		/// </summary>
		private void rewind_seek()
		{
			// Rewinding cancels step mode. The new time is the current one minus
			// RewindBackMilliseconds, e.g. 00:00:03.000 with 1000 ms gives 00:00:02.000.
			m_Step = false;
			var offset =-AppSettings.FileInput.RewindBackMilliseconds;
			var newTime = ViewModel.Video.CurrentTime.Add(TimeSpan.FromMilliseconds(offset));
			// When Seek returns false, rewinding goes on into the previous video if
			// JumpPreviousVideoLast succeeds. Otherwise rewinding stops: the timer halts, speed
			// returns to 1, the Play button shows and commands are set for BeginOfVideo.
			if (!ViewModel.Video.Seek(newTime))
			{
				// 先頭→前ビデオ 先頭
				if (JumpPreviousVideoLast())
				{
					return;
				}
				m_Rewind = false;
				m_PositionTimer.Stop();
				ChangeSpeedRate(1);
				m_PreDragVideoState = ViewModel.Video.State;
				this.Play.Visibility = Visibility.Visible;
				this.Pause.Visibility = Visibility.Collapsed;
				UpdatePlayControlCommandCanExecute(PausePositionKind.BeginOfVideo, false);
			}
		}

		/// <summary>
		/// ビデオ再生位置タイマの処理
		/// </summary>
		private void PositionTimer_Tick(object sender, EventArgs event_args)
		{
			// コンテンツが未設定。
			if (ViewModel.PlayingFileGroupIndex < 0)
			{
				m_Rewind = false;
				m_PositionTimer.Stop();

				ViewModel.Video.Stop();
				ChangeSpeedRate(1);
				m_PreDragVideoState = ViewModel.Video.State;
				this.Play.Visibility = Visibility.Visible;
				this.Pause.Visibility = Visibility.Collapsed;
				return;
			}
			// 巻戻し
			if (m_Rewind)
			{
				// With m_Rewind clear a tick does nothing further.
				rewind_seek();
				return;
			}
		}

		/// <summary>
		/// Static so the same delegate can be detached and reattached in the Loaded handlers.
		/// </summary>
		private static void HandleCustomSorting(object sender, DataGridSortingEventArgs e)
		{
			DataGrid t = sender as DataGrid;
			if (t == null) return;

			// ComparerとSortDirectionを宣言
			var direction = (e.Column.SortDirection != ListSortDirection.Ascending) ? ListSortDirection.Ascending : ListSortDirection.Descending;
			var cs = new CustomSort(direction, e.Column);
			if (cs == null) return;

			// ソートの方向を変更
			e.Column.SortDirection = direction;
			// Handled stops the DataGrid's own sort; ordering comes only from the CustomSort set
			// below, which needs the default view to be a ListCollectionView.
			e.Handled = true;

			// 並び変え実行
			((System.Windows.Data.ListCollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(t.ItemsSource))
				.CustomSort = cs;
		}
		private void details_Loaded(object sender, RoutedEventArgs e)
		{
			// Detaching before attaching keeps a single handler even when Loaded fires more than
			// once.
			details.Sorting -= HandleCustomSorting;
			details.Sorting += HandleCustomSorting;
			
		}

		/// <summary>
		/// 加速度表示エリアが押し込みで縮まったときに加速度の表人Y位置を領域の中にとどまるように調整
		/// </summary>
		/// <param name="sender">イベント発生元</param>
		/// <param name="e">イベント メッセージ</param>
		private void details_SizeChanged(object sender, RoutedEventArgs e)
		{
			// Top padding is (plot height − 150) / 20, clamped at zero; for example 350 gives 10
			// and 100 gives −2.5, which becomes 0.
			double val = (this.GraphPlot.ActualHeight - 150) / 20.0;
			if (val < 0.0)
				val = 0.0;
			this.opg.Padding = new Thickness(0, val, 0, 0);
			this.opkmh.Padding = new Thickness(0, val, 0, 0);
		}

		private void details2_Loaded(object sender, RoutedEventArgs e)
		{
			details2.Sorting -= HandleCustomSorting;
			details2.Sorting += HandleCustomSorting;
		}
		/// <summary>
		/// コンポーネント全体のロード完了時の処理
		/// 画面を開いた後、0.1秒後にロードする
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
			// OnDelayLoaded runs 100 ms later on the dispatcher, after the window has rendered.
			TraceUtil.Trace(new StackTrace(true), "==MainWindow Loaded==");
			// 0.1秒待ってからロードする。
			Observable.Timer(TimeSpan.FromMilliseconds(100))
						.ObserveOnDispatcher()
						.Subscribe(OnDelayLoaded);
			//Windows 8 以降の場合
			if (Environment.OSVersion.Version.Major * 10 + Environment.OSVersion.Version.Minor >= 62)
			{
				SDCard.Margin = new Thickness(0, 0, 0, -3);
				Local.Margin = new Thickness(0, 0, 0, -3);
				Tizu.Margin = new Thickness(0, 0, 0, -3);
				ExportMovie.Margin = new Thickness(0, 0, 0, -3);
			}
		}

        private async void MetroWindow_Closing(object sender, CancelEventArgs e)
		{
			// While a UI action is under way the handler returns without setting Cancel.
			if (m_IsUiActionStart)
			{
				return;
			}
			m_IsUiActionStart = true;
            TraceUtil.Trace(new StackTrace(true));
            try
            {
	            // The service manager is stopped only when it was started under ExternalControl,
	            // and it is set to null so a later close does not stop it again.
	            // Closing is cancelled before the await, which would let the window close at once,
	            // and is run again once the service has stopped.
	            if (AppArgument.Value.ExternalControl && m_ServiceManager != null) 
	            {
		            e.Cancel = true;
		            await m_ServiceManager.StopAsync();
		            m_ServiceManager = null;
		            // The queued Close runs this handler again; with m_ServiceManager now null it
		            // goes straight to the normal shutdown.
		            Dispatcher.BeginInvoke(new Action(Close));
		            return;
	            }
				// The timer is stopped and unhooked so no rewind tick runs against a closing
				// player.
				m_PositionTimer.Stop();
				m_PositionTimer.Tick -= this.PositionTimer_Tick;

				// While a command runs, closing is cancelled and retried after one second on the
				// UI context, repeating until m_IsCmdActionStart is clear.
				if (m_IsCmdActionStart)
				{
					e.Cancel = true;
					System.Threading.Tasks.Task
						.Delay(TimeSpan.FromSeconds(1))
						.ContinueWith((task) => { Close(); },
							System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
					return;
				}
                // Video is stopped before disposal, and resizing is turned off for the rest of the
                // close.
                ViewModel.Video.Stop();
                ViewModel.Video.Dispose();
				this.ResizeMode = ResizeMode.NoResize;
			}
			finally
			{
				m_IsUiActionStart = false;
			}
		}

		private void MetroWindow_Closed(object sender, EventArgs e)
        {
            TraceUtil.Trace(new StackTrace(true), "==MainWindow Closed==");
            Dispose();
        }

		#region Commands

		private void AlwaysCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		private void LoginUserCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
		{
			// False while the view model is absent, so later checks in the chain can read
			// ViewModel only after this passes.
			e.CanExecute = (ViewModel != null && ViewModel.IsLoggingIn.Value);
		}

		private void DeviceCommandsCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
		{
			LoginUserCanExecute(sender, e);
			// Chain: device commands need a logged-in user and a video; the single and double
			// variants below add VideoZoomed or GraphVisible. A false result short-circuits before
			// ViewModel.Video is read.
			e.CanExecute = (e.CanExecute && (ViewModel.Video != null));
		}

		private void SaveAsCmdCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
		{
			// Save is allowed only in export mode, with no UI action running and a valid save view
			// model.
			e.CanExecute = (ViewModel != null && ViewModel.IsExportMode && !m_IsUiActionStart
			                && ViewModel.SaveViewModel.IsValid);
		}

		private void SingleVideoCmdCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
		{
			DeviceCommandsCanExecute(sender, e);
			e.CanExecute = (e.CanExecute && ViewModel.VideoZoomed);
		}

		private void DoubleVideoCmdCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
		{
			DeviceCommandsCanExecute(sender, e);
			e.CanExecute = (e.CanExecute && ViewModel.GraphVisible);
		}

		#endregion Commands
	}
}
