/*
 * Drives the video list and playback for the main window. Groups come either from a scanned video
 * folder (m_AllGroups) or from an extracted TMY archive. While a local file plays, the folder
 * groups are parked in m_AllGroups_backup, and the list and FilteredGroups keep reflecting them.
 * Every seek goes through JumpToTimeStamp, which can switch groups through OpenVideoWithProgress,
 * carries the speed over, starts each group's map thread once, clamps the position and then
 * updates the buttons and indicators. Rewind runs on m_PositionTimer and is suspended around user
 * actions, then resumed. Extracted and decrypted folders are collected and deleted in Dispose.
 */
using MahApps.Metro.Controls;
using VALTELIN.Common;
using VALTELIN.Common.Extensions;
using VALTELIN.Extensions;
using VALTELIN.Models;
using VALTELIN.Properties;
using VALTELIN.Settings;
using VALTELIN.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using DateTimeAxis = OxyPlot.Axes.DateTimeAxis;

namespace VALTELIN
{
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow
		: MetroWindow, IDisposable
	{
		#region 起動

		/// <summary>
		/// 地図の初期化（画面の部品を作る前に行う）
		/// </summary>
		private void InitializeBaseMap()
		{
			// 地図タイル画像のキャッシュ有効期間
			MapControl.TileImageLoader.DefaultCacheExpiration = AppSettings.UserPreference.MapTileImageCacheExpiration;
		}

		/// <summary>
		/// 画面表示後のロード処理
		/// ログインし、前回表示したビデオフォルダを開く
		/// </summary>
		/// <param name="count">タイマーの回数</param>
		private void OnDelayLoaded(long count)
		{
			// グラフの時間軸（グラフの描画後にモデルが作られる）
			m_TimeLineAxisModel = this.GraphPlot.ActualModel.Axes.OfType<DateTimeAxis>().First();
			// Both handlers are attached here because this is the first point at which the axis
			// object exists. First throws if the plot model has no DateTimeAxis.
			m_TimeLineAxisModel.AxisChanged += this.TimeLineAxis_AxisChanged;
			m_TimeLineAxisModel.TransformChanged += this.TimeLineAxis_TransformChanged;

			// 外部制御の場合はRPCのログインでログインし、RPCの再生でビデオのフォルダを開く
			if (!AppArgument.Value.ExternalControl)
			{
				// Both commands target this window, so its command bindings handle them. Login
				// runs before Open.
				CustomCommands.LogIn.Execute(null, this);
				ApplicationCommands.Open.Execute(null, this);
			}
		}

		/// <summary>
		/// ライセンスキーの確認
		/// インストールされていなければライセンスキーを入力させ、有効なキーが入力されなければログインを中止する
		/// </summary>
		private void ValidateLicenseKey()
		{
			// The license window is modal. According to the App dispatcher handler, a cancellation
			// raised by ShowDialogWithCancel that reaches the dispatcher ends the application.
			if (!CheckPID.CustomCheckPID.IsFullInstallationKeyInstalled())
			{
				new LicenseWindow() { Owner = this }.ShowDialogWithCancel();
			}
		}

		#endregion

		#region ビデオ一覧

		/// <summary>
		/// ビデオ一覧を作成する
		/// </summary>
		/// <param name="selectedIndex">選択する行</param>
		private void UpdatePlayList(int selectedIndex)
		{
			// ローカル再生中はビデオフォルダのグループを退避している
			var groups = m_AllGroups_backup ?? m_AllGroups;
			// Each row stands for one group and is built from that group's first file, so every
			// group must contain at least one file. index records the group's position, which lets
			// later code map a displayed row back to its group after sorting or filtering.
			var rows = new ObservableCollection<VideoFileData>(
				groups.Select((group, index) => new VideoFileData(group.Files[0]) { index = index }));
			details.ItemsSource = rows;
			details.Tag = rows.FirstOrDefault();

			// フィルター（全て, 車内映像有り, 車内映像無し）
			var view = CollectionViewSource.GetDefaultView(details.ItemsSource);
			// Filter1 0 shows every row, 1 keeps rows that have an inside video (VideoFileInfoS
			// not null), and any other value keeps rows without one. For example, with Filter1 = 2
			// a row that has an inside video gives false == true, so it is hidden.
			view.Filter = row =>
				AppSettings.FileInput.Filter1 == 0 ||
				(AppSettings.FileInput.Filter1 == 1) == (((VideoFileData)row).SensorFile.VideoFileInfoS != null);
			// The handler keeps FilteredGroups in step each time the view's visible rows change,
			// for example when the filter is re-applied. The direct call below covers the initial
			// state.
			view.CollectionChanged += (sender, e) => UpdateFilteredGroups();
			UpdateFilteredGroups();

			// This is set after the filter, so the index counts visible rows.
			details.SelectedIndex = selectedIndex;
		}

		/// <summary>
		/// フィルター後のグループを一覧の表示行から求める
		/// </summary>
		private void UpdateFilteredGroups()
		{
			// ローカル再生中はローカルのグループのまま
			if (m_AllGroups_backup != null)
			{
				return;
			}
			// Rows are mapped back through their stored index and sorted by it, so the groups stay
			// in their original order whatever column the list is sorted by. For example, visible
			// indices 5, 2, 7 yield groups 2, 5, 7.
			ViewModel.FilteredGroups.Clear();
			// 一覧を並べ替えてもグループの順（日時順）に並べる
			ViewModel.FilteredGroups.AddRange(details.Items.Cast<VideoFileData>().Select(row => row.index).OrderBy(index => index).Select(index => m_AllGroups[index]));
		}

		/// <summary>
		/// ビデオフォルダの残りのファイルの読込が終わったときの処理
		/// このメソッドは非UIスレッドから実行されます。
		/// </summary>
		private void OnScanCompleted(Task<bool> completed, SensorFileScanner.ScanResult scanResult, StackTrace stack)
		{
			// Invoke runs the body on the UI thread and blocks the scanning thread until it
			// finishes.
			this.Dispatcher.Invoke(() =>
			{
				// 読込中に別のフォルダを開いた場合は何もしない
				if (scanResult.DecryptFolderPath != m_FolderDecryptFolderPath)
				{
					return;
				}
				// The loading message is hidden in every remaining case, including failure.
				PlayListMessagePanel.Visibility = Visibility.Collapsed;
				if (completed.IsFaulted)
				{
					TraceUtil.Exception(stack, completed.Exception, "ビデオ一覧の更新に失敗しました。");
					this.ShowMessage(Messages.ビデオ_再生不可_ビデオ一覧更新時);
					return;
				}
				var groups = scanResult.SensorFileGroups;
				// The same list reference as the groups in use means nothing new arrived, so the
				// list and the open video are left untouched.
				if (groups == (m_AllGroups_backup ?? m_AllGroups))
				{
					return;
				}
				TraceUtil.Info(stack, "all sensor files are loaded. [{0}]", scanResult.SensorFiles.Count);

				// During local playback only the parked folder groups are replaced and the list
				// rebuilt. The local video stays open.
				if (m_AllGroups_backup != null)
				{
					m_AllGroups_backup = groups;
					UpdatePlayList(details.SelectedIndex);
					return;
				}

				// 再生中のビデオを全ファイルのグループで開き直し、同じ位置に戻す
				var sensorFile = ViewModel.Video.SensorFile;
				// The file, time and run state are captured before m_AllGroups is replaced,
				// because rebuilding the list and reopening the video change them.
				var timeStamp = ViewModel.Video.TimeStamp;
				var isRunning = ViewModel.Video.State == VideoState.Running;
				m_AllGroups = groups;
				UpdatePlayList(details.SelectedIndex);
				// The video is reopened only when a folder video is open and export mode is off.
				// The group is looked up by the outside video's file name, because its index can
				// differ in the full list.
				if (sensorFile != null && ViewModel.PlayingFileGroupIndex >= 0 && !ViewModel.IsExportMode)
				{
					var groupIndex = SensorFileGroup.GetIndexByVideoFile(m_AllGroups, sensorFile.VideoFileInfoM.Name);
					RunOpen(m_AllGroups, details.SelectedIndex, groupIndex, 0, false, true);
					// Returns to the saved time and resumes playback if it was running. This also
					// refreshes the buttons and indicators.
					JumpToTimeStamp(timeStamp, isRunning, false);
				}
			});
		}

		/// <summary>
		/// ビデオファイル名からビデオ一覧の行を求める
		/// </summary>
		/// <param name="videoFileName">ビデオファイル名</param>
		/// <returns>行（見つからない場合 -1）</returns>
		private int GetDetailRowIndexByVideoFile(string videoFileName)
		{
			// The result is a position among the visible rows, not a group index. It is -1 when no
			// visible row holds that group, for example when the group is filtered out.
			var groupIndex = SensorFileGroup.GetIndexByVideoFile(m_AllGroups, videoFileName);
			return details.Items.Cast<VideoFileData>().IndexOf(row => row.index == groupIndex);
		}

		/// <summary>
		/// ビデオフォルダ一覧の再生ボタン
		/// </summary>
		private async Task Folder_PlayCommandExecuted()
		{
			// ローカルのグループからビデオフォルダのグループに戻す
			SwitchGroupsLocalToFolder();
			// Groups are switched back first so that the selected row is resolved against the
			// folder groups, not the local ones.
			await RunOpenAsync(details.SelectedIndex);
		}

		/// <summary>
		/// ローカル一覧（解析ソフト再生形式ファイル）の再生ボタン
		/// </summary>
		private async Task Local_PlayCommandExecuted()
		{
			var stack = new StackTrace(true);
			var tmyFilePath = Path.Combine(AppSettings.LocalInput.LastFolder, ViewModel.LocalViewModel.SelectedTmy.Value.ファイル名.Value.Trim());
			TraceUtil.OperationInfo(stack, "解析ソフト再生形式ファイルを開きます。{0}", tmyFilePath);

			// 前回のローカルのファイルは終了時に削除する
			if (m_LocalDecryptFolderPath != null)
			{
				// The previous extraction folder is only queued here; the actual deletion happens
				// in Dispose.
				m_UnusedDecryptFolderPaths.Add(m_LocalDecryptFolderPath);
			}
			// Ticks gives each open its own folder name under the temp folder's valtelin
			// directory.
			m_LocalDecryptFolderPath = Path.Combine(Path.GetTempPath(), "valtelin", $"TMY{DateTime.Now.Ticks}");
			// Copied to a local so the background task keeps this path even if a later open
			// replaces the field.
			var folderPath = m_LocalDecryptFolderPath;
			List<SensorFileGroup> groups;
			try
			{
				// TMYファイル（ZIP）を展開して読み込む
				groups = await Task.Run(() =>
				{
					using (var zip = Ionic.Zip.ZipFile.Read(tmyFilePath))
					{
						// The archive is extracted into the subfolder named by VideoFolderName,
						// and the parent folder is then scanned.
						zip.ExtractAll(Path.Combine(folderPath, AppSettings.FileInput.VideoFolderName));
					}
					return MainWindowViewModel.ScanFolder(folderPath);
				});
			}
			catch (Exception ex)
			{
				// On failure the groups and the list are unchanged. m_LocalDecryptFolderPath
				// already points at the new folder, so Dispose still deletes any partial
				// extraction.
				TraceUtil.Exception(stack, ex, "解析ソフト再生形式ファイルの読み込みに失敗しました。");
				this.ShowMessage(ex.GetBaseException().Message);
				return;
			}
			// 暗号化されたビデオの復号フォルダも終了時に削除する
			m_UnusedDecryptFolderPaths.Add(groups.FirstOrDefault()?.Files[0].DecryptFolderPath);

			// ビデオフォルダのグループを退避してローカルのグループに切り替える
			if (m_AllGroups_backup == null)
			{
				// The backup is taken only on the first local open. A second local open therefore
				// keeps the original folder groups instead of saving the previous local ones.
				m_AllGroups_backup = m_AllGroups;
			}
			m_AllGroups = groups;
			// FilteredGroups is filled directly because UpdateFilteredGroups does nothing while a
			// backup exists.
			ViewModel.FilteredGroups.Clear();
			ViewModel.FilteredGroups.AddRange(groups);

			await RunOpenAsync(0, 0, true);
		}

		#endregion

		#region ビデオ再生

		/// <summary>
		/// 指定グループのビデオを開く（開いている間は待機カーソルを表示する）
		/// </summary>
		/// <param name="rowIndex">一覧の行（-1：一覧によらず開く）</param>
		/// <param name="groupIndex">ビデオファイルグループのインデックス</param>
		/// <param name="kind">一覧の種類（0：ビデオフォルダ, 1：ローカル, -1：再生中の一覧）</param>
		/// <param name="autoPlay">開いた後に呼出し元が再生する場合 true</param>
		/// <returns>開いた場合 true</returns>
		private bool OpenVideoWithProgress(int rowIndex, int groupIndex, int kind, bool autoPlay)
		{
			// The previous cursor is restored in finally on every path. Exceptions are logged and
			// shown, not rethrown, so callers only see false.
			var stack = new StackTrace(true);
			var cursor = this.Cursor;
			this.Cursor = Cursors.Wait;
			try
			{
				TraceUtil.OperationInfo(stack, "ビデオを開きます…　行：{0}　グループ：{1}　一覧：{2}　再生：{3}", rowIndex, groupIndex, kind, autoPlay);
				ViewModel.OpenVideoInGroup(groupIndex);
				return true;
			}
			catch (Exception ex)
			{
				TraceUtil.Exception(stack, ex, "ビデオのオープンに失敗しました。");
				this.ShowMessage(ex.GetBaseException().Message);
				return false;
			}
			finally
			{
				this.Cursor = cursor;
			}
		}

		/// <summary>
		/// 指定日時のビデオ位置に移動する
		/// </summary>
		/// <param name="timeStamp">移動先の日時</param>
		/// <param name="isResumePlay">移動後に再生する場合 true</param>
		/// <param name="isDragging">バーのドラッグ中の場合 true（再生ボタンと操作前の再生状態を変えない）</param>
		/// <param name="isKeepGroup">再生中のビデオの中だけで移動する場合 true</param>
		/// <param name="choiceDirection">グループの切れ目で優先する方向（省略時：次）</param>
		/// <param name="isUpdateIndicators">移動後に再生位置のバーを移動する場合 true</param>
		/// <returns>移動した日時（移動できない場合 null）</returns>
		private DateTime? JumpToTimeStamp(DateTime timeStamp, bool isResumePlay, bool isDragging, bool isKeepGroup = false, Direction? choiceDirection = null, bool isUpdateIndicators = true)
		{
			// A negative playing index means no video is open, so nothing moves and null is
			// returned.
			if (ViewModel.PlayingFileGroupIndex < 0)
			{
				return null;
			}
			// With isKeepGroup the target stays inside the current video and is clamped below.
			// Otherwise the group is chosen by timestamp, with choiceDirection defaulting to Next.
			var groupIndex = isKeepGroup ? ViewModel.PlayingFileGroupIndex : ViewModel.GetFileGroupIndex(timeStamp, choiceDirection ?? Direction.Next);
			if (groupIndex != ViewModel.PlayingFileGroupIndex)
			{
				// 再生速度は次のビデオに引き継ぐ
				var speedRate = ViewModel.Video.SpeedRate;
				// When opening fails, null is returned without seeking; OpenVideoWithProgress has
				// already reported the error.
				if (!OpenVideoWithProgress(-1, groupIndex, -1, isResumePlay))
				{
					return null;
				}
				ChangeSpeedRate(speedRate);
				// 開いたグループの地図のスレッドを起動（RunOpen、Video_Completed と同じく一度だけ）
				if (m_sensorsList.Count > groupIndex && !m_sensorsList[groupIndex].IsLoaded)
				{
					// The map thread is started only when the list has an entry for this group
					// that has not been loaded yet. It runs in the STA apartment, which WPF
					// objects require.
					var thread = new System.Threading.Thread(ThreadDrawMapPoints);
					thread.SetApartmentState(System.Threading.ApartmentState.STA);
					thread.Start(m_sensorsList[groupIndex]);
					// Marked right after starting, so a later jump into the same group does not
					// start a second thread.
					m_sensorsList[groupIndex].IsLoaded = true;
				}
			}

			// ビデオの範囲内に収める
			var position = timeStamp - ViewModel.Video.SourceBegin;
			// The position is clamped into the video. For example, with SourceBegin 10:00:00 and
			// SourceLength 5 minutes, a target of 10:07:00 is clamped to 5 minutes, and the method
			// returns 10:05:00 rather than the requested time.
			if (position < TimeSpan.Zero)
			{
				position = TimeSpan.Zero;
			}
			if (position > ViewModel.Video.SourceLength)
			{
				position = ViewModel.Video.SourceLength;
			}
			ViewModel.Video.Seek(position);
			if (isResumePlay)
			{
				ViewModel.Video.Play();
			}
			else
			{
				ViewModel.Video.Pause();
			}

			// During a drag or a rewind the buttons and the saved pre-drag state are left alone,
			// so ResumePlayAndRewind can restore the earlier state.
			if (!isDragging && !m_Rewind)
			{
				Play.Visibility = isResumePlay ? Visibility.Collapsed : Visibility.Visible;
				Pause.Visibility = isResumePlay ? Visibility.Visible : Visibility.Collapsed;
				m_PreDragVideoState = ViewModel.Video.State;
				UpdatePlayControlCommandCanExecute(PausePositionKind.None);
			}
			if (isUpdateIndicators)
			{
				// Callers pass false when they update the indicators themselves afterwards.
				UpdateIndicators();
			}
			return ViewModel.Video.SourceBegin + position;
		}

		/// <summary>
		/// 前のビデオの最後に移動する
		/// </summary>
		/// <returns>移動した場合 true（前のビデオがない場合 false）</returns>
		private bool JumpPreviousVideoLast()
		{
			// 書き出し中とフィルター後の先頭グループは前のビデオに移動しない
			var groupIndex = ViewModel.PlayingFileGroupIndex - 1;
			// False is returned without any change when there is no earlier group, during export,
			// or at the first group of the filtered list.
			if (ViewModel.IsExportMode || IsFilteredFirstVideo || groupIndex < 0)
			{
				return false;
			}
			var speedRate = ViewModel.Video.SpeedRate;
			if (!OpenVideoWithProgress(-1, groupIndex, -1, false))
			{
				return false;
			}
			ChangeSpeedRate(speedRate);
			// Seeks FrameBackMillisecondsMOV before the end rather than to the end itself. Nothing
			// here starts playback.
			ViewModel.Video.Seek(ViewModel.Video.SourceLength - TimeSpan.FromMilliseconds(AppSettings.FileInput.FrameBackMillisecondsMOV));
			return true;
		}

		/// <summary>
		/// 再生速度を変更する
		/// </summary>
		/// <param name="speedRate">再生速度（1：標準）</param>
		private void ChangeSpeedRate(double speedRate)
		{
			// ビデオを開く前は速度を設定できない
			if (!ViewModel.Video.SourceReady)
			{
				return;
			}
			ViewModel.Video.SpeedRate = speedRate;
		}

		/// <summary>
		/// ビデオを一時停止し、再生ボタンを表示する
		/// </summary>
		/// <param name="pausePosition">停止地点（null：変えない）</param>
		private void PauseWithButtonVisible(PausePositionKind? pausePosition = null)
		{
			// State is read after Pause, so m_PreDragVideoState records a stopped video, and
			// ResumePlayAndRewind will not start playback afterwards.
			ViewModel.Video.Pause();
			Play.Visibility = Visibility.Visible;
			Pause.Visibility = Visibility.Collapsed;
			m_PreDragVideoState = ViewModel.Video.State;
			// A null argument keeps the current pause position but still re-queries the commands.
			UpdatePlayControlCommandCanExecute(pausePosition ?? m_PausePosition);
		}

		/// <summary>
		/// 停止地点を更新し、再生操作ボタンの有効・無効を更新する
		/// </summary>
		/// <param name="pausePosition">停止地点</param>
		/// <param name="isInvalidate">ボタンの有効・無効をすぐに更新する場合 true</param>
		private void UpdatePlayControlCommandCanExecute(PausePositionKind pausePosition, bool isInvalidate = true)
		{
			m_PausePosition = pausePosition;
			if (isInvalidate)
			{
				// Asks WPF to re-query every command's CanExecute. Pass false to skip this when
				// several updates follow.
				CommandManager.InvalidateRequerySuggested();
			}
		}

		/// <summary>
		/// 再生と巻き戻しを中断する
		/// </summary>
		/// <param name="isExportRange">書出し範囲のバーの操作の場合 true（再生状態はバーの操作で切り替える）</param>
		private void SuspendPlayAndRewind(bool isExportRange)
		{
			SuspendRewind();
			if (!isExportRange)
			{
				ViewModel.Video.Pause();
			}
		}

		/// <summary>
		/// 中断した再生と巻き戻しを再開する
		/// </summary>
		/// <param name="isExportRange">書出し範囲のバーの操作の場合 true（再生状態はバーの操作で戻す）</param>
		/// <param name="isResumePlay">中断前に再生していたビデオを再生する場合 true</param>
		private void ResumePlayAndRewind(bool isExportRange, bool isResumePlay)
		{
			ResumeRewind(true);
			// Playback resumes only when the video was running before the drag and no rewind is
			// active, because during rewind the timer drives the position.
			if (!isExportRange && isResumePlay && !m_Rewind && m_PreDragVideoState == VideoState.Running)
			{
				ViewModel.Video.Play();
			}
		}

		/// <summary>
		/// 巻き戻しを中断する
		/// </summary>
		private void SuspendRewind()
		{
			if (m_Rewind)
			{
				// Only the timer stops. m_Rewind stays true, so ResumeRewind can restart it.
				m_PositionTimer.Stop();
			}
		}

		/// <summary>
		/// 中断した巻き戻しを再開する
		/// </summary>
		/// <param name="isRestart">巻き戻しを続ける場合 true（false：巻き戻しを終える）</param>
		private void ResumeRewind(bool isRestart)
		{
			if (!m_Rewind)
			{
				return;
			}
			if (isRestart)
			{
				// 別のビデオを開いた場合も巻き戻しの速度にする
				ChangeSpeedRate(ViewModel.Video.RewindSpeedRate);
				m_PositionTimer.Start();
			}
			else
			{
				// Ending a rewind clears the flag, restores normal speed and pauses with the play
				// button shown.
				m_Rewind = false;
				ChangeSpeedRate(1);
				PauseWithButtonVisible();
			}
		}

		/// <summary>
		/// ビデオの表示とボタンの状態の再描画を待つ
		/// </summary>
		private void WaitRefresh()
		{
			ViewModel.Video.Refresh();
			// Invoking an empty action at Background priority returns only after the queued
			// higher-priority work, including rendering, has run. The refreshed frame and buttons
			// are therefore on screen before execution continues.
			this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
		}

		#endregion

		#region 表示

		/// <summary>
		/// モザイク枠を描くキャンバスの大きさを車内ビデオの表示部分に合わせる
		/// （書き出し時にキャンバスの大きさでモザイク枠をビデオの画素に換算する）
		/// </summary>
		private void SetVideoBorderWidth()
		{
			// Forces a layout pass so that ActualWidth and ActualHeight reflect the current size.
			this.UpdateLayout();
			thumb_canvas.Width = MediaElementRight.ActualWidth;
			thumb_canvas.Height = MediaElementRight.ActualHeight;
		}

		/// <summary>
		/// 再生位置と書き出し範囲のバー、地図のマーカーを現在の日時に合わせる
		/// </summary>
		/// <returns>再生位置をグラフの表示範囲に入れるためのスクロール量</returns>
		private double UpdateIndicators()
		{
			if (m_TimeLineAxisModel == null)
			{
				return 0;
			}
			var plotArea = GraphPlot.ActualModel.PlotArea;
			// Converts a time to an x pixel on the plot, clamped to the plot area, so a time
			// outside the visible range pins the bar to an edge.
			double toX(DateTime dateTime) => Math.Min(Math.Max(m_TimeLineAxisModel.Transform(DateTimeAxis.ToDouble(dateTime)), plotArea.Left), plotArea.Right);

			MoviePositionLeft.Width = new GridLength(toX(ViewModel.Video.TimeStamp));
			if (ViewModel.IsExportMode)
			{
				// 開始のバーは位置-10、終了のバーは位置+10の幅で置く
				var save = ViewModel.SaveViewModel;
				// The begin bar sits 10 px left of its time and the end bar 10 px right of its
				// time. The span between them removes both offsets. For example, x 110 and 300
				// give widths 100 and 310 and a span of 310 - 100 - 20 = 190.
				ExportBeginLeft.Width = new GridLength(Math.Max(toX(save.Start.Value) - 10, 0));
				ExportEndLeft.Width = new GridLength(toX(save.End.Value) + 10);
				ExportBeginEnd.Width = Math.Min(Math.Max(ExportEndLeft.Width.Value - ExportBeginLeft.Width.Value - 20, 0), plotArea.Right);
			}

			// 地図のマーカー（位置が取れていない場合は動かさない）
			var datum = ViewModel.CurrentDatum;
			// A latitude or longitude of exactly 0 counts as having no position.
			if (datum.m_Latitude != 0 && datum.m_Longitude != 0)
			{
				var location = new MapControl.Location(datum.m_Latitude, datum.m_Longitude);
				MapControl.MapPanel.SetLocation(xamlmapmarker, location);
				xamlmapmarker.Visibility = Visibility.Visible;
				// IsChecked is nullable; comparing with true treats null as unchecked.
				if (MapCenterEnable.IsChecked == true)
				{
					xamlmap.Center = location;
				}
			}

			// The result is the distance from the visible window [Value, Value + LargeChange] in
			// axis units: negative before it, positive after it, 0 inside it. For example, Value
			// 100, LargeChange 50 and a current value of 160 give 10.
			var current = DateTimeAxis.ToDouble(ViewModel.Video.TimeStamp);
			if (current < GraphScrollBar.Value)
			{
				return current - GraphScrollBar.Value;
			}
			if (current > GraphScrollBar.Value + GraphScrollBar.LargeChange)
			{
				return current - (GraphScrollBar.Value + GraphScrollBar.LargeChange);
			}
			return 0;
		}

		/// <summary>
		/// 拡大したビデオの表示位置を、ビデオの枠からはみ出さない範囲で移動する
		/// （ビデオは中央を基点に拡大し、その後に移動する）
		/// </summary>
		/// <param name="element">拡大しているビデオ</param>
		/// <param name="panX">左右の移動量</param>
		/// <param name="panY">上下の移動量</param>
		private void AdjustVideoPan(UIElement element, double panX, double panY)
		{
			// Scaling by s about the centre overflows each side by (s - 1)/2 of the size, which
			// becomes the pan limit. For example, a width of 800 at scale 1.5 allows ±200, and at
			// scale 1 the pan is forced to 0.
			var limitX = element.RenderSize.Width * (ViewModel.VideoScaling - 1) / 2;
			var limitY = element.RenderSize.Height * (ViewModel.VideoScaling - 1) / 2;
			ViewModel.VideoPanX = Math.Min(Math.Max(panX, -limitX), limitX);
			ViewModel.VideoPanY = Math.Min(Math.Max(panY, -limitY), limitY);
		}

		/// <summary>
		/// モザイク枠を操作できないか
		/// （モザイク指定時の車内ビデオを拡大せず、停止中のときだけ操作できる）
		/// </summary>
		/// <returns>操作できない場合 true</returns>
		private bool IsNotMosaicBorderOperate()
		{
			// True when no mosaic is specified, when the video is zoomed, or while it plays.
			return !IsThumbMode || ViewModel.VideoZoomed || ViewModel.Video.State == VideoState.Running;
		}

		#endregion

		#region 地図

		/// <summary>
		/// 地図の移動軌跡のクリック（グループの最初の位置の日時に移動する）
		/// </summary>
		private void MapLine_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			JumpToMapTimeStamp(((MapLine)sender).m_TimeStamp);
		}

		/// <summary>
		/// 地図のマーカーのクリック（マーカーの日時に移動する）
		/// </summary>
		private void MapPoint_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			JumpToMapTimeStamp(((MapPoint)sender).m_TimeStamp);
		}

		/// <summary>
		/// 地図で選んだ日時に移動する
		/// </summary>
		private void JumpToMapTimeStamp(DateTime timeStamp)
		{
			// A click during another UI action is ignored. The flag is cleared in finally even if
			// the jump throws.
			if (m_IsUiActionStart) return;
			m_IsUiActionStart = true;
			m_Step = false;
			try
			{
				this.SuspendRewind();
				// The current run state is kept. The graph scrolls only when the jump succeeded.
				var jumpTo = JumpToTimeStamp(timeStamp, ViewModel.Video.State == VideoState.Running, false);
				if (jumpTo != null)
					this.ScrollSensorGraph(jumpTo.Value, true);
			}
			finally
			{
				// Runs even when the jump fails or throws, so a rewind suspended above always
				// restarts.
				this.ResumeRewind(true);
				m_IsUiActionStart = false;
			}
		}

		#endregion

		#region IDispose Implement

		/// <summary>
		/// リソースを破棄します。
		/// </summary>
		/// <param name="disposing">Dispose() からの呼出しの場合 true</param>
		protected virtual void Dispose(bool disposing)
		{
			// When disposing is false, nothing is released here.
			if (!disposing)
			{
				return;
			}
			ViewModel.Dispose();

			// 復号したビデオファイルを削除する
			m_UnusedDecryptFolderPaths.Add(m_FolderDecryptFolderPath);
			// The current folder and local paths join those queued earlier so all are deleted
			// together. Entries can be null, for example when no local file was opened.
			m_UnusedDecryptFolderPaths.Add(m_LocalDecryptFolderPath);
			SensorFile.DeleteDecryptFolder(m_UnusedDecryptFolderPaths);
		}

		#endregion
	}
}
