/*
 * Routed-command handlers for the main window, plus the code that loads a video folder into the
 * play list. The CanExecute handlers build on each other: DeviceCommandsCanExecute, then
 * MediaCommandsCanExecute, then per-command rules on speed rate, rewind state, export mode and
 * m_PausePosition. Most Executed handlers set m_IsCmdActionStart for their duration and return at
 * once if it is already set, so a command raised from inside another one is ignored. Opening
 * either reloads the last folder or, for a file path passed as parameter, lists that file's
 * folder, waits for the background scan (m_ScanCompleted) and then opens the file. UpdateTmyList
 * fills the second list with the folder's .tmy files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using VALTELIN.Models;
using VALTELIN.Properties;
using VALTELIN.Settings;
using VALTELIN.ViewModels;
using VALTELIN.Views;
using OxyPlot.Axes;
using VALTELIN.Common.Extensions;
using VALTELIN.Common;
using VALTELIN.Extensions;

namespace VALTELIN
{
	public partial class MainWindow : MetroWindow, IDisposable
	{
		// ボタン類の状態制御用定数。
		public enum PausePositionKind
		{
			/// <summary>
			/// None means the play position is at neither edge; BeginOfVideo and EndOfVideo are
			/// passed to UpdatePlayControlCommandCanExecute and compared with m_PausePosition so
			/// the backward or forward commands are disabled in export mode.
			/// </summary>
			None = 0,
			BeginOfVideo,
			EndOfVideo,
		}

		#region 操作バインディング
		/// <summary>
		/// Zoom runs 1 to 2 to 4 (see VideoZoomInCmdExecuted), so 4 is the ceiling here and 1 the
		/// floor for zoom out.
		/// </summary>
		private void VideoZoomInCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			SingleVideoCmdCanExecute(sender, e);
			e.CanExecute = e.CanExecute && ViewModel.VideoScaling < 4;
		}

		private void VideoZoomOutCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			SingleVideoCmdCanExecute(sender, e);
			e.CanExecute = e.CanExecute && ViewModel.VideoScaling > 1;
		}

		/// <summary>
		/// When the video is running at a rate other than 1.0, Play is disabled; when it is paused,
		/// Play is enabled whatever the rate.
		/// </summary>
		private void PlayCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			MediaCommandsCanExecute(sender, e);
			e.CanExecute = e.CanExecute && !IsFilteredLastVideoLast &&
				!(ViewModel.IsExportMode && m_PausePosition == PausePositionKind.EndOfVideo) &&
				(ViewModel.Video.State == VideoState.Paused || ViewModel.Video.SpeedRate == 1.0);
		}

		/// <summary>
		/// Besides normal running, Pause is allowed during rewind, which works with the video
		/// paused and a timer moving the position.
		/// </summary>
		private void PauseCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			MediaCommandsCanExecute(sender, e);
			e.CanExecute = e.CanExecute && (ViewModel.Video.State == VideoState.Running || m_Rewind);
		}

		/// <summary>
		/// IsSlow keeps Slow enabled so it can keep cycling 0.5, 0.25, 1; during fast forward it is
		/// disabled.
		/// </summary>
		private void SlowCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			MediaCommandsCanExecute(sender, e);
			e.CanExecute = e.CanExecute && !IsFilteredLastVideoLast &&
				!(ViewModel.IsExportMode && m_PausePosition == PausePositionKind.EndOfVideo) &&
				(IsSlow || ViewModel.Video.SpeedRate == 1.0);
		}

		/// <summary>
		/// m_Rewind keeps Rewind enabled while rewinding, because a second press toggles back to
		/// normal play.
		/// </summary>
		private void RewindCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			MediaCommandsCanExecute(sender, e);
			e.CanExecute = e.CanExecute && !IsFilteredFirstVideoFirst &&
				!(ViewModel.IsExportMode && m_PausePosition == PausePositionKind.BeginOfVideo) &&
				(m_Rewind || ViewModel.Video.SpeedRate == 1.0);
		}

		/// <summary>
		/// Requires rate ≥ 1.0, so fast forward is unavailable during slow playback and rewind
		/// (rate 0.01).
		/// </summary>
		private void FastForwardCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			MediaCommandsCanExecute(sender, e);
			e.CanExecute = e.CanExecute && !IsFilteredLastVideoLast &&
				!(ViewModel.IsExportMode && m_PausePosition == PausePositionKind.EndOfVideo) &&
				ViewModel.Video.SpeedRate >= 1.0;
		}

		/// <summary>
		/// Frame stepping is only offered at normal rate 1.0, in both directions.
		/// </summary>
		private void PreviousFrameCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			MediaCommandsCanExecute(sender, e);
			e.CanExecute = e.CanExecute && !IsFilteredFirstVideoFirst &&
				!(ViewModel.IsExportMode && m_PausePosition == PausePositionKind.BeginOfVideo) &&
				ViewModel.Video.SpeedRate == 1.0;
		}

		private void NextFrameCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			MediaCommandsCanExecute(sender, e);
			e.CanExecute = e.CanExecute && !IsFilteredLastVideoLast &&
				!(ViewModel.IsExportMode && m_PausePosition == PausePositionKind.EndOfVideo) &&
				ViewModel.Video.SpeedRate == 1.0;
		}

		/// <summary>
		/// Every media command also needs a loaded source on top of the device checks.
		/// </summary>
		private void MediaCommandsCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			DeviceCommandsCanExecute(sender, e);
			e.CanExecute = e.CanExecute && ViewModel.Video.SourceReady;
		}

		/// <summary>
		/// The filter dialog is always available, even with no device or video.
		/// </summary>
		private void FilterCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		/// <summary>
		/// The null-conditional yields false when GraphScrollBar does not exist yet, and the
		/// short-circuit then keeps the later dereferences from running.
		/// </summary>
		private void ScrollLeftCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			MediaCommandsCanExecute(sender, e);
			e.CanExecute = e.CanExecute && (GraphScrollBar?.IsEnabled ?? false) && GraphScrollBar.Value > GraphScrollBar.Minimum;
		}

		private void ScrollRightCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			MediaCommandsCanExecute(sender, e);
			e.CanExecute = e.CanExecute && (GraphScrollBar?.IsEnabled ?? false) && GraphScrollBar.Value < GraphScrollBar.Maximum;
		}
		#endregion
		#region コマンドの実装
		/// <summary>
		/// Under external control, a string parameter is taken as a password; if its hash matches
		/// the stored one, the user is logged in without a dialog. Otherwise the login dialog is
		/// shown modally and IsLoggingIn is set afterwards. The .tmy list of the last folder is
		/// loaded only under external control.
		/// </summary>
		private void LogInCmdExecuted(object sender, ExecutedRoutedEventArgs e) {
			void initializeAfterLogin()
			{
				UpdateTmyList(AppSettings.LocalInput.LastFolder);
			}
			if (AppArgument.Value.ExternalControl) {
				if (e.Parameter is string enteredPassword) {
					ValidateLicenseKey();
					if(UserPreference.GetHashedPassword(enteredPassword) == AppSettings.UserPreference.HashedPassword) {
						ViewModel.IsLoggingIn.Value = true;
						initializeAfterLogin();
						return;
					}
				}
			}
			//Launch login dialog
			new LoginWindow() { Owner = this }.ShowDialogWithCancel();
			ViewModel.IsLoggingIn.Value = true;
			if (AppArgument.Value.ExternalControl) {
				initializeAfterLogin();
			}
		}

		/// <summary>
		/// On OK, OpenCmdExecuted runs with the dialog as sender, so it can read
		/// IsPlayPasswordChanged; a string parameter in e would instead be treated as a video path.
		/// </summary>
		private void PreferenceCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			ChangePasswordWindow dlg = new ChangePasswordWindow {
				Owner = this
			};

			if (dlg.ShowDialog().Value) {
				OpenCmdExecuted(dlg, e);
			}
		}

		/// <summary>
		/// Switches to two-video layout and, outside export mode, sizes VideoRow from the widest of
		/// the viewport, window, scrollable and extent widths. Sizing is done twice: once with
		/// LayoutRoot capped at 610 and a forced layout pass, then again with the cap restored and
		/// slightly different coefficients.
		/// </summary>
		private void VideoBothCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if (m_IsCmdActionStart) {
				return;
			}
			m_IsCmdActionStart = true;

			m_IsVideoDragging = false;
			ViewModel.ChangeVideoLayout(MainWindowViewModel.VideoLayout.Both);
			if (!ViewModel.IsExportMode) {
				// Example: width 1920 gives (1920 - 1280) / 3.56 ≈ 179.8 pixels added to
				// VideoBaseHeight.
				var width = LayoutScroll.ViewportWidth;
				if (width < Width) {
					width = Width;
				}
				if (width < LayoutScroll.ScrollableWidth) {
					width = LayoutScroll.ScrollableWidth;
				}
				if (width < LayoutScroll.ExtentWidth) {
					width = LayoutScroll.ExtentWidth;
				}

				// The original MaxHeight is kept so it can be put back after the forced layout
				// pass.
				var layoutMaxHeight = LayoutRoot.MaxHeight;
				LayoutRoot.MaxHeight = 610;

				var fileGroupIndex = ViewModel.PlayingFileGroupIndex;
				if (fileGroupIndex >= 0) {
					// Files[0] assumes the playing group has at least one file; a null
					// VideoFileInfoS selects the other set of coefficients.
					if (ViewModel.SensorFileGroups[fileGroupIndex].Files[0].VideoFileInfoS == null) {
						VideoRow.Height = new GridLength((width - 1280) / 3.64 + VideoBaseHeight-5, GridUnitType.Pixel);
					} else {
						VideoRow.Height = new GridLength((width - 1280) / 3.56 + VideoBaseHeight, GridUnitType.Pixel);
					}
				} else {
					VideoRow.Height = new GridLength((width - 1280) / 3.56 + VideoBaseHeight, GridUnitType.Pixel);
				}
				// The graph is kept 400 pixels narrower than the computed width.
				GraphPlot.MaxWidth = width - 400;
				Tag = 0;
				LayoutRoot.UpdateLayout();
				LayoutRoot.MaxHeight = layoutMaxHeight;

				if (fileGroupIndex >= 0) {
					if (ViewModel.SensorFileGroups[fileGroupIndex].Files[0].VideoFileInfoS == null) {
						VideoRow.Height = new GridLength((width - 1280) / 3.605 + VideoBaseHeight, GridUnitType.Pixel);
					} else {
						VideoRow.Height = new GridLength((width - 1280) / 3.56 + VideoBaseHeight+5, GridUnitType.Pixel);
					}
				} else {
					VideoRow.Height = new GridLength((width - 1280) / 3.56 + VideoBaseHeight + 5, GridUnitType.Pixel);
				}
				GraphPlot.MaxWidth = width - 400;
			}
			// The thumbnail canvas is shown again only on the export tab with WMV and mosaic both
			// checked; the single-video layouts hide it.
			if ((tabcont1.SelectedItem as TabItem)?.Name == "ExportMovie") {
				if (WmvExport.IsChecked == true && ChkMosaic.IsChecked == true) {
					thumb_canvas.IsEnabled = true;
					thumb_canvas.Visibility = Visibility.Visible;
					IsThumbMode = true;
				}
			}
			m_IsCmdActionStart = false;
		}

		/// <summary>
		/// The flag is set around the layout change so guarded commands raised meanwhile return
		/// early. Star height lets the single video take the remaining space.
		/// </summary>
		private void VideoLeftOnlyCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			m_IsCmdActionStart = true;
			thumb_canvas.IsEnabled = false;
			thumb_canvas.Visibility = Visibility.Hidden;
			IsThumbMode = false;
			m_IsVideoDragging = false;
			if (!ViewModel.IsExportMode) {
				VideoRow.Height = new GridLength(1, GridUnitType.Star);
			}
			ViewModel.ChangeVideoLayout(MainWindowViewModel.VideoLayout.LeftOnly);
			m_IsCmdActionStart = false;
		}

		private void VideoRightOnlyCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			m_IsCmdActionStart = true;
			thumb_canvas.IsEnabled = false;
			thumb_canvas.Visibility = Visibility.Hidden;
			IsThumbMode = false;
			m_IsVideoDragging = false;
			if (!ViewModel.IsExportMode) {
				VideoRow.Height = new GridLength(1, GridUnitType.Star);
			}
			ViewModel.ChangeVideoLayout(MainWindowViewModel.VideoLayout.RightOnly);
			m_IsCmdActionStart = false;
		}

		/// <summary>
		/// Any scale below 2 goes to 2, anything else to 4; the pan is then re-applied on whichever
		/// element is visible.
		/// </summary>
		private void VideoZoomInCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			m_IsCmdActionStart = true;
			if (ViewModel.VideoScaling < 2) {
				ViewModel.VideoScaling = 2;
			} else {
				ViewModel.VideoScaling = 4;
			}
			AdjustVideoPan(ViewModel.IsLeftVideoVisible ? MediaElementLeft : MediaElementRight, ViewModel.VideoPanX, ViewModel.VideoPanY);
			m_IsCmdActionStart = false;
		}

		/// <summary>
		/// At 2 or below, zoom and pan are fully reset; from 4 the scale drops to 2 and the current
		/// pan is re-applied.
		/// </summary>
		private void VideoZoomOutCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			m_IsCmdActionStart = true;
			if (ViewModel.VideoScaling <= 2) {
				ViewModel.ResetVideoZoomPan();
			} else {
				ViewModel.VideoScaling = 2;
				AdjustVideoPan(ViewModel.IsLeftVideoVisible ? MediaElementLeft : MediaElementRight, ViewModel.VideoPanX, ViewModel.VideoPanY);
			}
			m_IsCmdActionStart = false;
		}

		private void VideoPanCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			m_IsCmdActionStart = true;
			ViewModel.ResetVideoZoomPan();
			m_IsCmdActionStart = false;
		}

		/// <summary>
		/// Leaving rewind restores rate 1 and stops m_PositionTimer before playback starts. Any
		/// other non-1 rate is also reset, so Play always ends at normal speed.
		/// </summary>
		private void PlayCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if (m_IsCmdActionStart) {
				return;
			}
			m_IsCmdActionStart = true;

			m_Step = false;

			if (m_Rewind) {
				m_Rewind = false;
				ChangeSpeedRate(1);
				m_PositionTimer.Stop();
			}

			if (!ValueEqualityConverter.ValueEquals(ViewModel.Video.SpeedRate, 1.0d)) {
				ChangeSpeedRate(1);
			}

			ViewModel.Video.Play();
			Play.Visibility = Visibility.Collapsed;
			Pause.Visibility = Visibility.Visible;
			// Stores the state reached by Play in m_PreDragVideoState.
			m_PreDragVideoState = ViewModel.Video.State;
			UpdatePlayControlCommandCanExecute(PausePositionKind.None);

			m_IsCmdActionStart = false;
		}

		private void PauseCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if (m_IsCmdActionStart) {
				return;
			}
			m_IsCmdActionStart = true;

			m_Step = false;

			// The rewind timer must stop before pausing, or it would keep moving the position.
			if (m_Rewind) {
				m_PositionTimer.Stop();
				m_Rewind = false;
			}

			PauseWithButtonVisible(PausePositionKind.None);

			m_IsCmdActionStart = false;
		}

		/// <summary>
		/// The first press pauses the video, sets rate 0.01, seeks once through rewind_seek and
		/// starts m_PositionTimer; a second press goes to PlayCmdExecuted.
		/// </summary>
		private void RewindCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if (m_IsCmdActionStart) {
				return;
			}
			m_IsCmdActionStart = true;

			m_Step = false;

			if (m_Rewind) {    // now is rewind.
				m_IsCmdActionStart = false;  // 先解除しないとPlayCmdExecuted処理で入らない
				PlayCmdExecuted(sender, e);    // toggle action.
				return;
			}

			Play.Visibility = Visibility.Collapsed;
			Pause.Visibility = Visibility.Visible;
			m_Rewind = true;
			ViewModel.Video.Pause();
			ChangeSpeedRate(0.01d);
			UpdatePlayControlCommandCanExecute(PausePositionKind.None);
			rewind_seek();
			m_PositionTimer.Start();

			m_IsCmdActionStart = false;
		}

		/// <summary>
		/// Starts playback if needed, then cycles the rate 1 → 0.5 → 0.25 → 1; any other rate goes
		/// back to 1.
		/// </summary>
		private void SlowCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if (m_IsCmdActionStart) {
				return;
			}
			m_IsCmdActionStart = true;

			m_Step = false;

			// 停止状態ならば再生を開始してから倍速を推移する
			if (ViewModel.Video.State != VideoState.Running) {
				ViewModel.Video.Play();
				Play.Visibility = Visibility.Collapsed;
				Pause.Visibility = Visibility.Visible;
				m_PreDragVideoState = ViewModel.Video.State;
			}

			var speedRate = ViewModel.Video.SpeedRate;
			if (ValueEqualityConverter.ValueEquals(speedRate, 1.0d)) {
				ChangeSpeedRate(0.5);
			} else if (ValueEqualityConverter.ValueEquals(speedRate, 0.5d)) {
				ChangeSpeedRate(0.25);
			} else {
				ChangeSpeedRate(1);
			}

			UpdatePlayControlCommandCanExecute(PausePositionKind.None);
			m_IsCmdActionStart = false;
		}

		/// <summary>
		/// Rate 1 goes to 2. Rates above 1 double their integer part until SpeedRateLimit is
		/// reached, then fall back to 1 with Play called again.
		/// </summary>
		private void FastForwardCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if (m_IsCmdActionStart) {
				return;
			}
			m_IsCmdActionStart = true;
			m_Step = false;

			// 停止状態ならば再生を開始してから倍速を推移する
			if (ViewModel.Video.State != VideoState.Running) {
				ViewModel.Video.Play();
				Play.Visibility = Visibility.Collapsed;
				Pause.Visibility = Visibility.Visible;
				m_PreDragVideoState = ViewModel.Video.State;
			}

			var speedRate = ViewModel.Video.SpeedRate;
			if (ValueEqualityConverter.ValueEquals(speedRate, 1.0d)) {
				ChangeSpeedRate(2);
			} else if (speedRate < 1.0d) {
				// Halves the slowdown: 0.25 gives 1 / (4 / 2) = 0.5, and 0.5 gives 1 / (2 / 2) =
				// 1.0.
				ChangeSpeedRate(1.0d / ((int)(1.0d / speedRate) / 2.0d));
			} else if (speedRate < AppSettings.FileInput.SpeedRateLimit) {
				ChangeSpeedRate((int)speedRate * 2);
			} else {
				ChangeSpeedRate(1);
				ViewModel.Video.Play();
			}

			UpdatePlayControlCommandCanExecute(PausePositionKind.None);

			m_IsCmdActionStart = false;
		}

		/// <summary>
		/// m_StepBack is true only while this runs, and both flags are cleared in finally even if a
		/// step throws.
		/// </summary>
		private void PreviousFrameCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if (m_IsCmdActionStart) {
				return;
			}
			m_IsCmdActionStart = true;

			m_Step = false;
			m_StepBack = true;
			try {

				PausePositionKind pausePosition = PausePositionKind.None;

				bool isPreviousFileSelected = false;
				// If Step cannot go back within the current video, JumpPreviousVideoLast is tried,
				// and a false result from it is treated as reaching the beginning.
				if (!ViewModel.Video.Step(-1, out TimeSpan position)) {
					// VideoMediaElementの表示中ビデオ先頭を超える前退は前のビデオ選択に切り替え。
					isPreviousFileSelected = !JumpPreviousVideoLast();
				}

				// 1つ目のビデオで最初のフレームの表示済み、もしくはExport画面表示ならば前ボタンを操作不可に
				// (Filter状態ならば、表示中ビデオ先頭でも前ビデオがある)。
				if (isPreviousFileSelected || ((IsFilteredFirstVideo || ViewModel.IsExportMode) && position == TimeSpan.Zero)) {
					// position is whatever Step put out, also when it returned false.
					pausePosition = PausePositionKind.BeginOfVideo;
				}

				Play.Visibility = Visibility.Visible;
				Pause.Visibility = Visibility.Collapsed;

				UpdatePlayControlCommandCanExecute(pausePosition);
			} finally {
				m_IsCmdActionStart = false;
				m_StepBack = false;
			}
		}

		/// <summary>
		/// Steps one frame forward and leaves m_Step true; other handlers reset it. No end-of-video
		/// position is reported here.
		/// </summary>
		private void NextFrameCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if (m_IsCmdActionStart) {
				return;
			}
			m_IsCmdActionStart = true;

			m_Step = true;

			ViewModel.Video.Step(1);
			Play.Visibility = Visibility.Visible;
			Pause.Visibility = Visibility.Collapsed;
			UpdatePlayControlCommandCanExecute(PausePositionKind.None);

			m_IsCmdActionStart = false;
		}

		private void DecreaseVolumeCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if (m_IsCmdActionStart) {
				return;
			}
			m_IsCmdActionStart = true;

			// Step is half of LargeChange, truncated: 10 gives 5, while 1 gives 0 and leaves the
			// volume unchanged. The result is clamped to the slider's Minimum.
			var delta = (int)(Volume.LargeChange / 2);
			ViewModel.Video.Volume = Math.Max((int)Volume.Minimum, ViewModel.Video.Volume - delta);

			m_IsCmdActionStart = false;
		}

		private void IncreaseVolumeCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if (m_IsCmdActionStart) {
				return;
			}
			m_IsCmdActionStart = true;

			var delta = (int)(Volume.LargeChange / 2);
			// Same half-LargeChange step, clamped to the slider's Maximum.
			ViewModel.Video.Volume = Math.Min((int)Volume.Maximum, ViewModel.Video.Volume + delta);

			m_IsCmdActionStart = false;
		}

		/// <summary>
		/// On OK the default view is refreshed so the new filter applies. UpdateLayout makes sure
		/// row 0 has a container before it is selected and focused; an empty result selects
		/// nothing.
		/// </summary>
		private void FilterCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			var dlg = new FilterSetWindow() { Owner = this };
			if (dlg.ShowDialog() == true) {
				var view = CollectionViewSource.GetDefaultView(details.ItemsSource);
				if (view != null) {
					view.Refresh();
					details.UpdateLayout();
					if (details.ItemContainerGenerator.ContainerFromIndex(0) is UIElement row) {
						details.SelectedIndex = 0;
						row.Focus();
					}
				}
			}
		}

		/// <summary>
		/// Moves by SmallChange and clamps to Maximum; these scroll handlers do not use
		/// m_IsCmdActionStart.
		/// </summary>
		private void ScrollRightCmdExecuted(object sender, ExecutedRoutedEventArgs e) {
			if (GraphScrollBar.Value + GraphScrollBar.SmallChange > GraphScrollBar.Maximum) {
				GraphScrollBar.Value = GraphScrollBar.Maximum;
			} else {
				GraphScrollBar.Value = GraphScrollBar.Value + GraphScrollBar.SmallChange;
			}
		}

		private void ScrollLeftCmdExecuted(object sender, ExecutedRoutedEventArgs e) {
			if (GraphScrollBar.Value - GraphScrollBar.SmallChange < GraphScrollBar.Minimum) {
				GraphScrollBar.Value = GraphScrollBar.Minimum;
			} else {
				GraphScrollBar.Value = GraphScrollBar.Value - GraphScrollBar.SmallChange;
			}
		}

		/// <summary>
		/// Moves the scrollbar by quantity, clamped to Minimum or Maximum by sign, and treats
		/// [value, value + LargeChange] as the visible window. If a date is given and would fall
		/// outside the new window, the DateTime overload is used instead. Example: Value 100,
		/// quantity -30, Minimum 80 gives nextValue 80.
		/// </summary>
		private void ScrollSensorGraph(double quantity, DateTime? visibleDateTime = null) {
			double nextValue = GraphScrollBar.Value + quantity;
			nextValue = (quantity < 0)
				? Math.Max(nextValue, GraphScrollBar.Minimum)
				: Math.Min(nextValue, GraphScrollBar.Maximum);
			var orgTime = visibleDateTime.HasValue
				? Axis.ToDouble(visibleDateTime)
				: 0;
			var nextTime = nextValue + GraphScrollBar.LargeChange;
			if (!visibleDateTime.HasValue || (orgTime >= nextValue && orgTime <= nextTime)) {
				GraphScrollBar.Value = nextValue;
			} else {
				ScrollSensorGraph(visibleDateTime.Value);
			}
		}

		/// <summary>
		/// Does nothing without a ready source or when the date already lies in the current window.
		/// Otherwise it jumps to the first timestamp of the playing group, or of the group
		/// GetFileGroupIndex picks. Callers passing isPlayingGroup false must supply
		/// choiceDirection, since .Value on a null direction throws InvalidOperationException.
		/// </summary>
		private void ScrollSensorGraph(DateTime visibleDateTime, bool isPlayingGroup = true, Direction? choiceDirection = null) {
			if (!ViewModel.Video.SourceReady) {
				return;
			}
			var visibleTimeD = DateTimeAxis.ToDouble(visibleDateTime);
			double min = GraphScrollBar.Value;
			double max = GraphScrollBar.Value + GraphScrollBar.LargeChange;
			if (visibleTimeD >= min && visibleTimeD <= max) {
				return;
			}
			var group = isPlayingGroup
				? ViewModel.PlayingFileGroup
				: m_AllGroups[ViewModel.GetFileGroupIndex(visibleDateTime, choiceDirection.Value)];
			GraphScrollBar.Value = DateTimeAxis.ToDouble(group.FirstTimeStamp);
		}
		#endregion

		/// <summary>
		/// Returns false for blank or missing paths. If a subfolder named DefaultVideoFolderName
		/// exists, the video check runs inside it instead. Only on success is VideoFolderName
		/// written, as that name or as empty.
		/// </summary>
		private static bool IsValidFolder(string path) {
			if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) {
				return false;
			}
			string folder = string.Empty;

			//「default」が存在したら強制的にdefaultの下にセット
			string tmpPath = System.IO.Path.Combine(path, AppSettings.FileInput.DefaultVideoFolderName);
			if (Directory.Exists(tmpPath)) {
				folder = AppSettings.FileInput.DefaultVideoFolderName;
				path = tmpPath;
			}

			if (!SensorFile.IsExistVideoFile(path)) {
				return false;
			}
			AppSettings.FileInput.VideoFolderName = folder;
			return true;
		}

		/// <summary>
		/// A valid last folder is recorded by Report and loaded into the list. Otherwise, after a
		/// 100 ms wait on a pool task, ApplicationCommands.New is executed on this window. SDCard
		/// is selected after either branch completes.
		/// </summary>
		private async void OpenLastFolder(bool isPlayPasswordChanged = false) {
			var stack = new StackTrace(true);
			string directory = AppSettings.FileInput.LastFolder;
			if (IsValidFolder(directory)) {
				var report = new Report();
				var res = await report.AddFolderDumpFileAsync(directory);
				TraceUtil.OperationInfo(stack, "前回表示したビデオフォルダを開きます。{0} {1}", directory, res);
				await UpdateListAsync(directory, isPlayPasswordChanged);

			// 初めて起動した場合はビデオフォルダが保存されていないので、ビデオ変更ダイアログを開く
			} else {
				TraceUtil.OperationInfo(stack, "ビデオフォルダが無効です:{0}", directory);
				await Task.Factory.StartNew(() => Thread.Sleep(100));
				ApplicationCommands.New.Execute(null, this);
			}
			SDCard.IsSelected = true;
		}

		/// <summary>
		/// A string parameter is a video file path. If the file is already in m_AllGroups it is
		/// opened directly; otherwise its folder is listed first. Without a parameter the last
		/// folder is reloaded, using the password-change flag when sent from ChangePasswordWindow.
		/// </summary>
		private void OpenCmdExecuted(object sender, ExecutedRoutedEventArgs e) {
			TraceUtil.Trace(new StackTrace(true));

			// 外部制御の再生：一覧にないビデオは、そのビデオのフォルダ（IsValidFolderが受け付けるフォルダ。
			// defaultフォルダのビデオはその親）を一覧にしてから開く
			if (e.Parameter is string videoFilePath) {
				SwitchGroupsLocalToFolder();
				if (m_AllGroups == null || SensorFileGroup.GetIndexByVideoFile(m_AllGroups, Path.GetFileName(videoFilePath)) < 0) {
					var directory = Path.GetDirectoryName(videoFilePath);
					var parent = Path.GetDirectoryName(directory);
					// Example: X/default/a.mp4 gives directory X/default and parent X, and
					// IsValidFolder(X) descends into X/default, so X is listed. If the parent
					// fails, the directory itself is checked next.
					if (string.Equals(Path.GetFileName(directory), AppSettings.FileInput.DefaultVideoFolderName, StringComparison.OrdinalIgnoreCase) && IsValidFolder(parent)) {
						directory = parent;
					} else if (!IsValidFolder(directory)) {
						throw new DirectoryNotFoundException(string.Format(Messages.フォルダ_フォルダ選択_ビデオファイル未存在, directory));
					}
					OpenVideoFolderAsync(directory, Path.GetFileName(videoFilePath)).FireAndForget();
					return;
				}
				RunOpen(Path.GetFileName(videoFilePath));
				return;
			}
			bool isPlayPasswordChanged = false;
			if (sender is ChangePasswordWindow dlg) {
				isPlayPasswordChanged = dlg.IsPlayPasswordChanged;
			}
			OpenLastFolder(isPlayPasswordChanged);
		}

		/// <summary>
		/// 外部制御の再生：ビデオフォルダを一覧にして、そのビデオを開く
		/// </summary>
		private async Task OpenVideoFolderAsync(string directory, string videoFileName) {
			var res = await new Report().AddFolderDumpFileAsync(directory);
			TraceUtil.OperationInfo(new StackTrace(true), "外部制御で再生するビデオのフォルダを開きます。{0} {1}", directory, res);
			// 前回選択したフォルダを保存する。
			AppSettings.FileInput.LastFolder = directory;
			// 残りのファイルの読込（OnScanCompleted）が終わってからビデオを開く
			if (await UpdateListAsync(directory)) {
				// m_ScanCompleted was assigned inside the UpdateListAsync call just awaited, so
				// this waits for this folder's scan and not an earlier one. If listing failed,
				// nothing is opened.
				await m_ScanCompleted;
				RunOpen(videoFileName);
			}
		}

		/// <summary>
		/// Pauses playback (or suspends play and rewind), clears the list and scans the folder into
		/// m_AllGroups. It then selects and opens the first row and starts the rest of the scan in
		/// the background. Returns true once that first open succeeds. On failure it shows a
		/// message, hides the list panel and resumes anything it suspended; on success the panel
		/// stays visible.
		/// </summary>
		private async Task<bool> UpdateListAsync(string videoFolderPath, bool isPlayPasswordChanged = false, bool isResumePlayAndRewind = false)
		{
			var stack = new StackTrace(true);
			var stopwatch = new Stopwatch();
			stopwatch.Start();
			var isSuccess = false;
			PlayListMessagePanel.Visibility = Visibility.Visible;
			try {
				details.Cursor = Cursors.Wait;
				if (isResumePlayAndRewind) {
					SuspendPlayAndRewind(false);
				} else {
					ViewModel.Video.Pause();
				}
				CommandManager.InvalidateRequerySuggested();
			
				// The list is emptied before m_AllGroups is replaced, so old rows never point into
				// the new groups.
				details.ItemsSource = null;
				details.Tag = null;
				var scanner = new SensorFileScanner();
				var scanResult = await scanner.ScanFolderAsync(videoFolderPath);
				m_AllGroups = scanResult.SensorFileGroups;
				// 前回再生のビデオファイルは残しておく
				if (m_FolderDecryptFolderPath != null) {
					m_UnusedDecryptFolderPaths.Add(m_FolderDecryptFolderPath);
				}
				m_FolderDecryptFolderPath = scanResult.DecryptFolderPath;

				// T5m is checked before UpdatePlayList(0) builds the list that the first row is
				// opened from.
				T5m.IsChecked = true;
				UpdatePlayList(0);
				if (!details.Items.IsEmpty) {
					details.SelectedIndex = 0;
					RunOpen(m_AllGroups, details.SelectedIndex, ((VideoFileData)details.SelectedItem).index, 0, false, true);
					details.ScrollIntoView(details.SelectedItem);
					if (details.ItemContainerGenerator.ContainerFromIndex(details.SelectedIndex) is DataGridRow row) {
						row.Focus();
					}
				}
				isSuccess = true;

				stopwatch.Stop();
				TraceUtil.Info(stack, string.Format("update PlayList and start play video. [{0}]", stopwatch.Elapsed));

				// The continuation gets the scan result and the captured stack. It is stored so
				// OpenVideoFolderAsync can await it, and also fired and forgotten.
				m_ScanCompleted = scanResult.AskCompleted().ContinueWith(completed => OnScanCompleted(completed, scanResult, stack));
				m_ScanCompleted.FireAndForget();

			} catch (CryptographicException ex) {
				TraceUtil.OperationInfo(stack, "ビデオファイルの復号処理に失敗しました。");
				// A "MixedPassword" entry in the exception data selects the mixed-password message
				// instead of the password-setting one.
				if (ex.Data.Contains("MixedPassword")) {
					this.ShowMessage(Messages.ビデオ_復号不可_パスワード混在, image: MessageBoxImage.Error);
				} else {
					this.ShowMessage(Messages.ビデオ_復号不可_パスワード設定, image: MessageBoxImage.Error);
				}
				// After a password change, a failed decrypt also clears the video and graph.
				if (isPlayPasswordChanged) {
					ClearVideoAndGraph(true);
				}
			} catch (Exception ex) {
				TraceUtil.Exception(stack, ex, "ビデオファイルの読み込みに失敗しました。");
				this.ShowMessage(ex.GetBaseException().Message, image: MessageBoxImage.Error);
			} finally {
				details.Cursor = null;
				if (!isSuccess) {
					PlayListMessagePanel.Visibility = Visibility.Collapsed;
					if (isResumePlayAndRewind) {
						ResumePlayAndRewind(false, true);
					}
				}
			}

			return isSuccess;
		}

		/// <summary>
		/// Missing folders are ignored. Otherwise the video is paused, the list rebuilt from the
		/// folder's .tmy files and the first row selected and focused; the cursor is restored in
		/// finally.
		/// </summary>
		private void UpdateTmyList(string Dir) {
			if (string.IsNullOrWhiteSpace(Dir) || !Directory.Exists(Dir)) {
				return;
			}
			ViewModel.Video.Pause();
			var oldCursor = details2.Cursor;
			try {
				details2.ItemsSource = null;
				details2.Tag = null;
				CommandManager.InvalidateRequerySuggested();

				var tmys = new ObservableCollection<TmyFileData>();
				foreach (var f in Directory.GetFiles(Dir, "*.tmy")) {
					var tmy = new TmyFileData(f);
					// Files whose サイズ comes back null are left out of the list.
					if (tmy.サイズ != null)
						tmys.Add(tmy);
				}
				details2.ItemsSource = tmys;
				CollectionViewSource.GetDefaultView(details2.ItemsSource).Refresh();
				details2.UpdateLayout();
				if (!details2.Items.IsEmpty) {
					details2.SelectedIndex = 0;
				}
				// ContainerFromIndex returns null for an empty list, so nothing is focused then.
				if (details2.ItemContainerGenerator.ContainerFromIndex(0) is UIElement row) {
					row.Focus();
				}
			} finally {
				details2.Cursor = oldCursor;
			}
		}
	}
}
