/*
 * Lets the user pick a video folder, loads its sensor logs into the view model, draws the sensor
 * timeline graph and the map tracks, and starts playback. NewCmdExecuted blocks playback while a
 * folder picker reopens until a folder passes IsValidFolder or the user cancels, stores the
 * folder's dumps through Report, and then hands over to UpdateListAsync. The RunOpen overloads
 * resolve a row and group index and all lead into the six-argument RunOpen. That method reloads
 * the sensor groups, builds the running-state series, sizes the scroll bar to the chosen time
 * window and opens the video. On a first open it starts STA worker threads that queue map line and
 * marker creation onto m_dispatcher, reading the shared m_sensorsList.
 */
using MahApps.Metro.Controls;
using VALTELIN.Common;
using VALTELIN.Extensions;
using VALTELIN.Models;
using VALTELIN.Properties;
using VALTELIN.Settings;
using VALTELIN.ViewModels;
using VALTELIN.Views;
using Microsoft.WindowsAPICodePack.Dialogs;
using NLog;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Annotations;
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Media;
using System.Threading;

namespace VALTELIN
{
	using MapControl;


	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow
		: MetroWindow, IDisposable
	{
		/// <summary>
		/// Playback is suspended for the whole command, and the finally block resumes it unless
		/// UpdateListAsync returned true. So a cancel, an exception or a false result all resume
		/// playback, and m_PlayInhibitState is reset to None in every case.
		/// </summary>
		private async void NewCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			var isUpdated = false;
			this.m_Step = false;
			var stack = new StackTrace(true);

			try
			{
				// Marks playback as inhibited while the picker is open; the finally block clears
				// it.
				this.m_PlayInhibitState = PlayInhibitState.VideoFolderSelecting;

				// Paired with ResumePlayAndRewind in the finally block.
				this.SuspendPlayAndRewind(false);

				var initDir = AppSettings.FileInput.LastFolder;
				// When the remembered folder is blank or no longer exists, a fixed shell path is
				// used instead and saved back, so the next open starts there as well.
				if (string.IsNullOrWhiteSpace(initDir) ||
					!Directory.Exists(initDir))
				{
					// デスクトップをデフォルトの選択状態にする
					initDir = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
					AppSettings.FileInput.LastFolder = initDir;
				}

				using (var dlg = new CommonOpenFileDialog())
				{
					dlg.EnsureReadOnly = true;
					dlg.IsFolderPicker = true;
					dlg.AllowNonFileSystemItems = false;
					dlg.Multiselect = false;
					dlg.InitialDirectory = initDir;
					dlg.Title = this.m_InvalidFolderWarning;

					// Shows the dialog again after each folder that holds no video, until a valid
					// folder is chosen or the dialog is cancelled.
					while (true)   // フォルダ選択回
					{
						TraceUtil.OperationInfo(stack,
							"ビデオフォルダ選択ダイアログ入力待機中です…");

						// 選択ダイアログを表示する
						var dr = dlg.ShowDialog();
						if (dr != CommonFileDialogResult.Ok)
						{
							// キャンセルされたので選択処理を抜ける
							TraceUtil.OperationInfo(stack,
								"ビデオフォルダ選択がキャンセルされました。");
							return;
						}
						if (IsValidFolder(dlg.FileName))
						{
							// センサー対応のファイルごとにテキスト化したものを
							// データベースに入れる
							var model = new Models.Report();

							// フォルダに含まれているDump、GPS、TireなどセンサービデオをデータベースにTextBlobで保存する。
							var ret = await model.AddFolderDumpFileAsync(dlg.FileName);
							TraceUtil.OperationInfo(stack, 
								"ビデオフォルダが選択されました。{0} {1}", new object[] { dlg.FileName, ret });

							// 前回選択したフォルダを保存する。
							AppSettings.FileInput.LastFolder = dlg.FileName;

							// Same restore as SwitchGroupsLocalToFolder: if a backup group list
							// exists, it replaces the current list before the new folder is
							// listed.
							if (this.m_AllGroups != null && this.m_AllGroups_backup != null)
							{
								this.m_AllGroups.Clear();
								this.m_AllGroups = this.m_AllGroups_backup;
								this.m_AllGroups_backup = null;
							}

							// A true result keeps the finally block from resuming playback.
							isUpdated = await UpdateListAsync(dlg.FileName, false, false);
							return;
						}

						// 動画ファイルが1個も見つからなかった。
						this.ShowMessage(
							String.Format(Messages.フォルダ_フォルダ選択_ビデオファイル未存在,
							dlg.FileName),
							image: MessageBoxImage.Hand);
						// The next attempt opens in the folder that was just rejected.
						dlg.InitialDirectory = dlg.FileName;
					}
				}
			}
			finally
			{
				if (!isUpdated)
				{
					this.ResumePlayAndRewind(false, true);
				}
				this.m_PlayInhibitState = PlayInhibitState.None;
			}
		}

		/// <summary>
		/// Finds the detail row for the file and selects it, then passes scroll position 0 and
		/// IsFirstOpen true, so the full reload, the map rebuild and video playback all run.
		/// </summary>
		private void RunOpen(string videoFileName)
		{
			// センサーデータ表と地図の該当時刻を求める
			var rowIndex = this.GetDetailRowIndexByVideoFile(videoFileName);

			// 選択行を変更
			this.details.SelectedIndex = rowIndex;

			// 以下は共通コード
			var groupIndex = this.details.GetGroupIndexOfSelectedRow();
			this.RunOpen(this.m_AllGroups, rowIndex, groupIndex, 0, false, true);

			// センサーデータ表が画面外の場合は可視化する
			this.details.ShowSelectedRow();
		}
		private async Task RunOpenAsync(
			int selectedRowIndex,
			double sensorGraphScrollPosition = 0,
			bool isLocal = false)
		{
			// The group index is -1 when no row is given, 0 for local data, otherwise the selected
			// video's index; IsFirstOpen is true only for a real row.
			var groupIndex = selectedRowIndex == -1 ? -1 :
					isLocal ? 0 :
					this.ViewModel.FolderViewModel.SelectedVideo.Value.index;

			// ここでのDispatcher.Invoke() 呼出しは
			// RunOpen()処理をUI(メイン)スレッド上で動かすのに必要
			await Dispatcher.InvokeAsync(() => this.RunOpen(
				this.m_AllGroups,
				selectedRowIndex,
				groupIndex,
				sensorGraphScrollPosition,
				isLocal,
				selectedRowIndex >= 0));
		}

		/// <summary>
		/// 指定したデータ行に対応するビデオを再生する
		/// </summary>
		private void RunOpen(
			List<SensorFileGroup> groups,
			int Index,
			int GroupIndex,
			double sensorGraphScrollPosition,
			bool IsLocal,
			bool IsFirstOpen
			)
		{
			// The trace stack feeds the TraceUtil log lines below; the finally block resets the
			// details cursor even on the early return after a load failure.
			var stack = new StackTrace(true);

			try
			{
				if (Index >= 0)
				{
					TraceUtil.OperationInfo(stack, "ビデオの再生を開始します…");
				}

				this.details.Cursor = Cursors.Wait;

				InitVideoBorder.Visibility = Visibility.Collapsed;
				// Defaults to a 60-minute window with a 10-minute step. The checks run in order,
				// so T5m overrides T10m, which overrides T30m. Results: 30 min window with a 5 min
				// step, 10 with 2, 5 with 1.
				TimeSpan interval = (TimeSpan.FromHours(1));
				var display_min = 60;
				var next_interval = 10;

				if(T30m.IsChecked==true)
				{
					interval = (TimeSpan.FromMinutes(30));
					display_min = 30;
					next_interval = 10/2;
				}
				if (T10m.IsChecked == true)
				{
					interval = (TimeSpan.FromMinutes(10));
					display_min = 10;
					next_interval = 10 / 5;
				}
				if (T5m.IsChecked == true)
				{
					interval = (TimeSpan.FromMinutes(5));
					display_min = 5;
					next_interval = 10 / 10;
				}
				// A non-negative group index reloads data and the map; a negative one only
				// repositions within the data already loaded.
				if (GroupIndex >= 0)
				{

					this.ViewModel.ClearData();

					// Emptied before loading, so a failed load leaves the graph blank rather than
					// showing the previous data.
					this.StateSeries.ItemsSource = Enumerable.Empty<SensorDatum>();
					this.ViewModel.IsExportMode = false;

					this.GraphScrollBar.IsEnabled = false;

					try
					{
						// センサーログを読み込む
						this.ViewModel.LoadSensorGroups(groups);
					}
					catch (Exception ex)
					{
						TraceUtil.OperationInfo(stack, "センサーデータのオープンに失敗しました。{0}", new object[] { ex.Message });

						MessageBox.Show(
							this,
							"センサーデータのオープンに失敗しました。\n" +
							"　\n" +
							ex.Message + "(" + ex.HResult.ToString() + ")",
							"エラー",
							MessageBoxButton.OK,
							MessageBoxImage.Error);

						// Leaves the scroll bar disabled; the cursor is still reset in finally.
						return;
					}

					// For each adjacent pair of samples whose IsRunning differs, adds a point one
					// tick before the later sample that carries the earlier value. Example: false
					// at 10:00 and true at 10:01 adds a false point just before 10:01, so the
					// graph steps vertically instead of sloping.
					var states2 = this.ViewModel.SensorDatas
						.Zip(
							this.ViewModel.SensorDatas.Skip(1),
							(a, b) => new
							{
								Begin = a.TimeStamp,
								End = b.TimeStamp,
								BeginValue = a.IsRunning,
								EndValue = b.IsRunning
							})
						.Where(d => d.BeginValue != d.EndValue)
						.Select(d => new SensorDatum() { TimeStamp = d.End.Subtract(TimeSpan.FromTicks(1)), IsRunning = d.BeginValue });

					// The merged points are ordered by time, so each extra point lands just before
					// the sample it precedes.
					this.StateSeries.ItemsSource = this.ViewModel.SensorDatas
						.Concat(states2)
						.OrderBy(d => d.TimeStamp);

					// Rebuilds m_sensorsList with one MapPoints per group, each from a
					// single-group list, so its indexes match the group indexes used below.
					if (IsFirstOpen == true)
					{
						xamlmaptracks.Children.Clear();
						m_sensorsList.Clear();
						this.xamlmapmarker.Visibility = Visibility.Hidden;
                        for (int i = 0; groups.Count > i; i++)
                        {
							List<SensorFileGroup> lstSensorGroup = new List<SensorFileGroup>();
							lstSensorGroup.Add(groups[i]);
							m_sensorsList.Add(new MapPoints(this.ViewModel.GetSensorDatas(lstSensorGroup)));
						}

						try
						{
							// The worker only queues drawing onto m_dispatcher; this catch covers
							// only thread creation and start.
							Thread thread = new Thread(new ThreadStart(this.ThreadDrawMapLines));
							thread.SetApartmentState(ApartmentState.STA);
							thread.Start();
						}
						catch (Exception ex)
						{
							MessageBox.Show(ex.Message);
						}
					}

					// Markers are drawn once per group. IsLoaded is set as soon as the thread
					// starts, not when drawing ends, so a second open of the same group does not
					// queue the markers again.
					if(m_sensorsList != null && m_sensorsList.Count>0 && m_sensorsList.Count> GroupIndex)
					{
						if (m_sensorsList[GroupIndex].IsLoaded == false)
						{
                            try
                            {
                                Thread thread = new Thread(new ParameterizedThreadStart(this.ThreadDrawMapPoints));
                                thread.SetApartmentState(ApartmentState.STA);
                                thread.Start(m_sensorsList[GroupIndex]);
                                m_sensorsList[GroupIndex].IsLoaded = true;
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.Message);
                            }
                        }	
                    }
				}

				var begin = this.ViewModel.SensorDatas.First().TimeStamp;
				var end = this.ViewModel.SensorDatas.Last().TimeStamp;

				// Scroll values are OxyPlot DateTimeAxis doubles measured in days. With the
				// 5-minute window, LargeChange is 5/1440 ≈ 0.00347 and SmallChange is 1/1440.
				GraphScrollBar.SmallChange = DateTimeAxis.ToDouble(begin.AddMinutes(next_interval)) - DateTimeAxis.ToDouble(begin);
				GraphScrollBar.LargeChange = DateTimeAxis.ToDouble(begin.AddMinutes(display_min)) - DateTimeAxis.ToDouble(begin);
				GraphScrollBar.Minimum = DateTimeAxis.ToDouble(begin);
				// LargeChange is subtracted so the thumb value is the left edge of a window that
				// ends at the last sample.
				GraphScrollBar.Maximum = DateTimeAxis.ToDouble(end) - GraphScrollBar.LargeChange;
				this.GraphScrollBar.IsEnabled = true;

				// Shows the window [Value, Value + LargeChange].
				this.m_TimeLineAxisModel.Zoom(GraphScrollBar.Value, GraphScrollBar.Value + GraphScrollBar.LargeChange);
				// Data shorter than the window (for example 20 minutes with the 30-minute setting)
				// disables scrolling and resets the axis to show everything.
				if ((end - begin) < interval)
				{
					this.GraphScrollBar.IsEnabled = false;
					this.m_TimeLineAxisModel.Reset();
				}

				// Passing true makes the plot re-read its items sources.
				this.GraphPlot.InvalidatePlot(true);

				// 選択したビデオを再生する
				if (GroupIndex >= 0 && sensorGraphScrollPosition == 0)
				{
					// A video opens only for a real group with no scroll position. The third
					// argument is 1 for local data and 0 otherwise. On success the pause state is
					// cleared, Play runs, and the requery makes command CanExecute states refresh.
					if (this.OpenVideoWithProgress(Index, GroupIndex, IsLocal ? 1 : 0, true))
					{
						this.m_PausePosition = PausePositionKind.None;

						// ボタンの状態を更新する
						this.WaitRefresh();
						this.SetVideoBorderWidth();

						MediaCommands.Play.Execute(null, this);

						CommandManager.InvalidateRequerySuggested();
					}
					// 輸送状態エクスポートのみ、モデルの機種が複数入り混じっていても機能しています。
					// （公開No.079で）
					SensorExport.IsEnabled = !this.IsTmy;

				}
				else if(GroupIndex < 0)
				{
					// 再生時刻を指定する
					this.GraphScrollBar.Value = sensorGraphScrollPosition;
					// For a negative group, the bar is first moved to the requested position;
					// UpdateIndicators then returns a shift used in export mode.
					double shiftvalue = this.UpdateIndicators();

					// Outside export mode, the video seeks to the time under the bar.
					if (this.ViewModel.IsExportMode == false)
					{
						// バーの移動先の動画を再生する
						this.ScrollSensorGraph(this.ViewModel.Video.TimeStamp, true);
					}
					else
					{
						// エクスポート時は移動せず、以降のビデオと組み合わせる
						// とりあえずシフトで
						if (shiftvalue != 0)
						{
							// In export mode the video stays put and the bar is moved by the
							// returned shift instead.
							GraphScrollBar.Value = GraphScrollBar.Value + shiftvalue;
						}
					}
				}
			}
			finally
			{
				this.details.Cursor = null;
			}
		}

		/// <summary>
		/// ローカルからウチのPCに切り替え
		/// </summary>
		public void SwitchGroupsLocalToFolder()
		{
			// Acts only when both lists exist. Clear empties the current list object itself, so
			// any other holder of that reference also sees it empty.
			if (this.m_AllGroups != null && this.m_AllGroups_backup != null)
			{
				this.m_AllGroups.Clear();
				this.m_AllGroups = this.m_AllGroups_backup;
				this.m_AllGroups_backup = null;
				this.details.Refresh();
			}
		}
		/// <summary>
		/// ビデオファイルとグラフの表示のクリア
		/// </summary>
		public void ClearVideoAndGraph(bool isSdCard = false)
		{
			// Closes the video, clears the data, shows the placeholder border, and empties and
			// disables the graph.
			this.ViewModel.Video.Close(true, false, true);
			this.ViewModel.ClearData();

			this.InitVideoBorder.Visibility = Visibility.Visible;
			this.StateSeries.ItemsSource = Enumerable.Empty<SensorDatum>();
			this.GraphScrollBar.IsEnabled = false;

			// For SD card data the group list and the details source and tag are also dropped, the
			// window returns to 5 minutes, and movie export is disabled.
			if (isSdCard == true)
			{
				this.m_AllGroups = null;
				this.details.ItemsSource = null;
				this.details.Tag = null;
				this.T5m.IsChecked=true;
				// 公開データはTMY出力はありえません。
				this.ExportMovie.IsEnabled = false;
			}
		}
	}

	#region 地図（逐図）

	public partial class MainWindow
	{
		public void ThreadDrawMapLines()
		{
			try
			{
				if (m_sensorsList != null)
				{
					m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
					new System.Windows.Forms.MethodInvoker(() =>
					{
						//新しい位置座標
						MainWindow.MapLineParts lastFix = new MainWindow.MapLineParts(0, 0);
						Brush stroke = null;
						bool hasColourChanged = false;

						for (var j = 0; m_sensorsList.Count > j; j++)
						{
							MainWindow.MapLine trackLine = new MainWindow.MapLine();
							trackLine.Stroke = System.Windows.Media.Brushes.Transparent;
							//色
							stroke = null;
							trackLine.StrokeThickness = 3;
							hasColourChanged = false;

							var list = new List<MapLineParts>();
							for (var i = 0; m_sensorsList[j].Count > i; i++)
							{
								//色が変わったとき
								if (stroke != null && stroke != trackLine.Stroke)
								{
									//保存
									trackLine.Locations = list;
									trackLine.StrokeThickness = 3;
									xamlmaptracks.Children.Add(trackLine);

									// 次の線へ
									trackLine = new MapLine();
									trackLine.Stroke = stroke;
									trackLine.StrokeThickness = 3;
									list = new List<MapLineParts>();
									hasColourChanged = true;
								}
								// The last fix is added ahead of each new point so consecutive
								// segments join; a fix can therefore appear more than once.
								if (lastFix.Latitude != 0 && lastFix.Longitude != 0)
								{
									var location = new MapLineParts((float)lastFix.Latitude, (float)lastFix.Longitude);
									list.Add(location);
								}
								if (m_sensorsList[j][i].m_Latitude != 0 && m_sensorsList[j][i].m_Longitude != 0)
								{
									var location = new MapLineParts(m_sensorsList[j][i].m_Latitude, m_sensorsList[j][i].m_Longitude);
									list.Add(location);
								}
								// After a fix the colour is BlueViolet; a missing fix is
								// transparent until the first colour change in this group, and
								// green after it.
								if (m_sensorsList[j][i].m_Latitude != 0 && m_sensorsList[j][i].m_Longitude != 0)
								{
									stroke = System.Windows.Media.Brushes.BlueViolet;
									lastFix.Latitude = m_sensorsList[j][i].m_Latitude;
									lastFix.Longitude = m_sensorsList[j][i].m_Longitude;
									lastFix.m_TimeStamp = m_sensorsList[j][i].TimeStamp;
								}
								else if (!hasColourChanged)
								{
									stroke = System.Windows.Media.Brushes.Transparent;
								}
								else
								{
									stroke = System.Windows.Media.Brushes.Green;
								}
							}

							//最後
							//保存
							trackLine.Locations = list;
							xamlmaptracks.Children.Add(trackLine);
						}
					}));

					// Each group's back line holds every fix with its time stamp; m_Latitude,
					// m_Longitude, m_TimeStamp and m_Index come from the group's first fix.
					m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
					new System.Windows.Forms.MethodInvoker(() =>
					{
						MainWindow.MapLineParts lastFix = new MainWindow.MapLineParts(0, 0);

						for (var k = 0; m_sensorsList.Count > k; k++)
						{
							MainWindow.MapLine maptracksBack = new MainWindow.MapLine();
							maptracksBack.Stroke = System.Windows.Media.Brushes.Transparent;
							maptracksBack.StrokeThickness = 5;
							var backlist = new List<MapLineParts>();
							for (var i = 0; m_sensorsList[k].Count > i; i++)
							{
								if (maptracksBack.m_Latitude == 0 && maptracksBack.m_Longitude == 0
									&& m_sensorsList[k][i].m_Latitude != 0 && m_sensorsList[k][i].m_Longitude != 0)
								{
									maptracksBack.m_Latitude = m_sensorsList[k][i].m_Latitude;
									maptracksBack.m_Longitude = m_sensorsList[k][i].m_Longitude;
									maptracksBack.m_TimeStamp = m_sensorsList[k][i].TimeStamp;
									maptracksBack.m_Index = k;
								}
								if (m_sensorsList[k][i].m_Latitude != 0 && m_sensorsList[k][i].m_Longitude != 0)
								{
									var location = new MapLineParts(m_sensorsList[k][i].m_Latitude, m_sensorsList[k][i].m_Longitude);
									location.m_TimeStamp = m_sensorsList[k][i].TimeStamp;
									backlist.Add(location);
									lastFix.Latitude = m_sensorsList[k][i].m_Latitude;
									lastFix.Longitude = m_sensorsList[k][i].m_Longitude;
									lastFix.m_TimeStamp = m_sensorsList[k][i].TimeStamp;
								}
							}

							maptracksBack.Locations = backlist;
							// A click handler is attached only when the group had at least one
							// fix.
							if (maptracksBack.m_Latitude != 0 && maptracksBack.m_Longitude != 0)
							{
								maptracksBack.PreviewMouseLeftButtonDown += MapLine_MouseLeftButtonDown;
							}

							xamlmaptracks.Children.Add(maptracksBack);
						}
					}));
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}
		/// <summary>
		/// Adds one clickable point2 marker for each fix, carrying its time and coordinates, then a
		/// point start marker at the first fix, added after the others.
		/// </summary>
		private void ThreadDrawMapPoints(object obj)
		{
			try
			{
				var sensorsSbd = (List<SensorDatum>)obj;
				List<MapPoints> pointGroups = new List<MapPoints>();
				MapPoints sensors = new MapPoints(sensorsSbd);
				pointGroups.Add(sensors);

				// pointGroups always holds exactly one group here.
				if (pointGroups != null)
				{
					for (var k = 0; pointGroups.Count > k; k++)
					{
						m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Windows.Forms.MethodInvoker(() =>
						{
							//マーカー地図描画
							var startMarkerImage = new BitmapImage(new Uri("Resources/point.png", UriKind.Relative));
							var markerImage = new BitmapImage(new Uri("Resources/point2.png", UriKind.Relative));
							//１回目
							bool isFirstFix = true;
							//最初のX、Y座標
							float firstX = 0;
							float firstY = 0;
							DateTime firstT = new DateTime();

							for (var i = 0; pointGroups[k].Count > i; i++)
							{
								if (pointGroups[k][i].m_Latitude != 0 && pointGroups[k][i].m_Longitude != 0)
								{
									//1回目
									if (isFirstFix)
									{
										firstX = pointGroups[k][i].m_Latitude;
										firstY = pointGroups[k][i].m_Longitude;
										firstT = pointGroups[k][i].TimeStamp;
										isFirstFix = false;
									}

									//マーカー描画
									//座標の位置
									Image img = new Image();
									img.Source = markerImage;

									Location location = new Location(pointGroups[k][i].m_Latitude, pointGroups[k][i].m_Longitude);
									MapPoint map = new MapPoint();
									map.Content = img;
									map.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
									map.VerticalAlignment = System.Windows.VerticalAlignment.Center;
									map.PreviewMouseLeftButtonDown += MapPoint_MouseLeftButtonDown;
									map.Background = Brushes.Transparent;
									map.m_TimeStamp = pointGroups[k][i].TimeStamp;
									map.m_Latitude = pointGroups[k][i].m_Latitude;
									map.m_Longitude = pointGroups[k][i].m_Longitude;

									//マーカー追加
									xamlmaptracks.Children.Add(map);
									MapPanel.SetLocation(map, location);
								}
							}

							// The start marker is skipped when the group has no fix, since firstX
							// and firstY stay zero.
							if (firstX != 0 && firstY != 0)
							{
								//スタートマーカー
								Image firstimg = new Image();
								firstimg.Source = startMarkerImage;

								Location firstlocation = new Location(firstX, firstY);
								MapPoint firstmap = new MapPoint();
								firstmap.Content = firstimg;
								firstmap.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
								firstmap.VerticalAlignment = System.Windows.VerticalAlignment.Center;
								firstmap.PreviewMouseLeftButtonDown += MapPoint_MouseLeftButtonDown;
								firstmap.Background = Brushes.Transparent;
								firstmap.m_TimeStamp = firstT;
								firstmap.m_Latitude = firstX;
								firstmap.m_Longitude = firstY;

								xamlmaptracks.Children.Add(firstmap);
								MapPanel.SetLocation(firstmap, firstlocation);
							}
						}));
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}
	}

	#endregion
}
