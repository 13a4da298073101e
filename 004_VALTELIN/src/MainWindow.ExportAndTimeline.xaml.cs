/*
 * Handles part of the main window's user actions. The save command checks for the encoding
 * library, asks for a password and output names, probes each target, then runs an export-progress
 * dialog and, for ZIP mode, packs the outputs. Other handlers keep the video and the OxyPlot
 * timeline in step: clicks, zoom, and drags of the position bar and the export-begin bar turn
 * pixel positions into timestamps through m_TimeLineAxisModel and pass them to JumpToTimeStamp.
 * Most timeline handlers share the m_IsUiActionStart flag to keep one UI action from starting
 * while another runs, and m_Step to turn step mode off.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Reactive.Bindings.Extensions;
using System.Runtime.Caching;

using VALTELIN.Common;
using VALTELIN.Controls;
using VALTELIN.Extensions;
using VALTELIN.Models;
using VALTELIN.Settings;
using VALTELIN.ViewModels;
using VALTELIN.Properties;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Threading;
using Azure.Core;
using OxyPlot.Wpf;
using Size = System.Drawing.Size;
using SharpDX.Direct2D1;
using Point = System.Windows.Point;
using DateTimeAxis = OxyPlot.Axes.DateTimeAxis;
#pragma warning disable 1591

namespace VALTELIN
{
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow : MetroWindow
	{
		/// <summary>
		/// Runs as the save command; being async void, it returns to the message loop at each await
		/// while m_IsUiActionStart stays set until the finally block clears it.
		/// </summary>
		private async void SaveAsCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			m_IsUiActionStart = true;
			var stackTrace = new StackTrace(true);

			// Start and End are DateTime values; they are turned into offsets from the video's
			// SourceBegin for the log lines below.
			var saveVM = this.ViewModel.SaveViewModel;

			var GRANULARITY = TimeSpan.FromSeconds(1.0d);
			// Drops the milliseconds, then makes the time relative to the video start. For
			// example, Start 10:00:05.730 with SourceBegin 10:00:00 gives 0:00:05; a negative
			// result is clamped to zero.
			var beginVideoTime = saveVM.Start.Value - TimeSpan.FromMilliseconds(saveVM.Start.Value.Millisecond) - this.ViewModel.Video.SourceBegin;
			if (beginVideoTime < TimeSpan.Zero) beginVideoTime = TimeSpan.Zero;
			var endVideoTime = saveVM.End.Value - TimeSpan.FromMilliseconds(saveVM.End.Value.Millisecond) - this.ViewModel.Video.SourceBegin;
			// Forces at least one second of range: an end of 0:00:05.4 truncates to 0:00:05, which
			// is below 0:00:05 + 1 s, so the end becomes 0:00:06.
			if (endVideoTime < beginVideoTime + GRANULARITY) endVideoTime = beginVideoTime + GRANULARITY;

			// Playback is paused before any dialog opens; the finally block calls ResumeReady on
			// every exit path, including early returns.
			MediaCommands.Pause.Execute(null, this);

			if (this.ViewModel.IsExportWMV)
			{
				TraceUtil.OperationInfo(stackTrace,
					"書き出し開始が要求されました。形式：WMV　範囲：[{0:h\\:mm\\:ss\\.ff} - {1:h\\:mm\\:ss\\.ff}]　車内：{2}　車外：{3}　内外：{4}　日付：{5}　モザイク：{6}　速度：{7}",
					beginVideoTime, endVideoTime,
					this.ViewModel.IsExportShanaiEizou, this.ViewModel.IsExportShagaiEizou, this.ViewModel.IsExportNaigaiEizou, this.ViewModel.IsExportDateTimeValue, this.ViewModel.IsExportMosaicValue, this.ViewModel.IsExportSpeedValue);
			}
			else
			{
				TraceUtil.OperationInfo(stackTrace,
					"書き出し開始が要求されました。形式：解析ソフト再生形式（TMY）　範囲：[{0:h\\:mm\\:ss\\.ff} - {1:h\\:mm\\:ss\\.ff}]",
					beginVideoTime, endVideoTime);
			}

			try
			{
				// 書き出しに使うOpenH264ライブラリが無ければダウンロードする
				if (!await Save.IsDownloadedAsync())
				{
					// Any answer other than Yes leaves the save without downloading; the finally
					// block still resets the UI state.
					if (this.ShowMessage(Messages.保存_OpenH264ダウンロード, image: MessageBoxImage.Question) != MessageBoxResult.Yes)
						return;
					// Cancellation shows its own message, an HTTP failure shows a fixed message,
					// and any other error shows its message text; each of these ends the save.
					try
					{
						await Save.DownloadAsync();
						this.ShowMessage(Messages.保存_OpenH264ダウンロード完了, image: MessageBoxImage.Information);
					}
					catch (OperationCanceledException ce)
					{
						this.ShowMessage(ce.Message, image: MessageBoxImage.Warning);
						return;
					}
					catch (System.Net.Http.HttpRequestException he)
					{
						TraceUtil.Exception(stackTrace, he, "OpenH264 download failed.");
						this.ShowMessage(Messages.保存_OpenH264ダウンロード失敗);
						return;
					}
					catch (Exception de)
					{
						TraceUtil.Exception(stackTrace, de, "OpenH264 download failed.");
						this.ShowMessage(de.Message);
						return;
					}
				}

				// One dialog object is reused for every output; its Title, FileName, Filter and
				// InitialDirectory are changed before each use.
				var dlg = new SaveFileDialog()
				{
					Title = "解析ソフト再生形式ファイルの保存",
					Filter = "Windows Media ビデオ ファイル|*.wmv",
					DereferenceLinks = false,
					ValidateNames = true,
					DefaultExt = ".wmv",
					AddExtension = true
				};
				string title = "車内映像WMV形式ファイルの保存";
				string title2 = "車外映像WMV形式ファイルの保存";
				string title3 = "内外結合映像WMV形式ファイルの保存";
				string title4 = "パスワード付きZIPファイルの保存";
				// Each of these receives whatever FileName the dialog holds at that step, even
				// when that video type was not selected, so they can carry the default name. Later
				// steps check File.Exists before zipping or deleting.
				string path = "";
				string path2 = "";
				string path3 = "";
				string path4 = "";
				bool isZip = false;
				string directory = null;


				//動画形式が選択された場合は保存先をダイアログで選択する
				if (this.ViewModel.IsExportWMV)
				{
					// In WMV mode the user must first enter a password; cancelling returns at
					// once.
					SetZipPass passwordDialog = new SetZipPass()
					{
						Owner = this,
						Password = ""
					};

					if (!(bool)passwordDialog.ShowDialog())
						return;

					//パスワード認証
					while (true)
					{

						TraceUtil.OperationInfo(stackTrace, "保存認証を行います…");

						// The entered password is hashed and compared with the stored hash for WMV
						// export.
						string key1 = UserPreference.GetHashedPassword(passwordDialog.Password);
						string key2 = AppSettings.UserPreference.HashedPasswordWmv;
						
						// When no hash is stored, a hash of a fixed default password is saved to
						// the settings and used for the comparison.
						if(key2 == "")
						{
							//nullならデフォルトを設定
							AppSettings.UserPreference.HashedPasswordWmv = UserPreference.GetHashedPassword("password");
							key2 = AppSettings.UserPreference.HashedPasswordWmv;
						}

						if (key1 == key2)
						{
							// Remembered for the ZIP step; if ZIP is chosen next, the password
							// from the save-type dialog replaces it.
							ZipPass = passwordDialog.Password;
							//保存形式選択ダイアログ
							SelectSaveType saveTypeDialog = new SelectSaveType()
							{
								Owner = this,
								CancelFlag = true
							};
							// CancelFlag is set to true beforehand, so it stays true only if the
							// dialog closes without a choice; that ends the save.
							saveTypeDialog.ShowDialog();

							//中断した場合は保存しない
							if (saveTypeDialog.CancelFlag)
							{
								return;
							}

							// True DialogResult means ZIP output; false means separate WMV files
							// chosen one by one.
							if ((bool)saveTypeDialog.DialogResult)
							{
								ZipPass = saveTypeDialog.Password;
								isZip = true;
								TraceUtil.OperationInfo(stackTrace, "パスワード付きZIP形式での保存が指定されました。");
							}
							else
							{
								isZip = false;
							}

							// The export folder comes from settings and falls back to the desktop,
							// which is written back, when it is blank or missing.
							directory = AppSettings.FileExport.LastFolder;

							if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
							{
								directory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
								AppSettings.FileExport.LastFolder = directory;
							}

							//ZIPの場合は専用のディレクトリへ移動してスペシャルディレクトリの汚染を防ぐ
							try
							{
								// In ZIP mode no file dialogs are shown, so dlg.FileName stays a
								// bare name. With the current directory set to the temp folder,
								// the probes below and the later zip step resolve these names
								// there. Failures here are ignored.
								if (isZip)
								{
									var temp = Path.GetTempPath() + @"\valtelin";
									if (!Directory.Exists(temp))
									{
										Directory.CreateDirectory(temp);
									}
									Directory.SetCurrentDirectory(temp);
								}
							}
							catch
							{

							}

							dlg.InitialDirectory = directory;
							// Default names join the start and end in yyyyMMdd-HHmmss form, e.g.
							// 20240101-100000_20240101-100500in.wmv; later steps use the suffixes
							// out and inout.
							dlg.FileName = $"{saveVM.Start.Value:yyyyMMdd-HHmmss}_{saveVM.End.Value:yyyyMMdd-HHmmss}in.wmv";

							if (this.ViewModel.IsExportShanaiEizou)
							{
								try
								{
									dlg.Title = title;
									// Only separate-file mode asks where to save; cancelling the
									// dialog ends the whole save.
									if (!isZip)
									{
										TraceUtil.OperationInfo(stackTrace, "車内ビデオ保存先ダイアログ入力待機中です…");
										if (dlg.ShowDialog(this) != true)
											return;
									}

									// 保存の段階でファイルアクセスエラーはハンドルすること
									try
									{
										// This creates and then deletes an empty file to check
										// that the target can be written before the long export
										// starts. A failure, such as an IOException or denied
										// access, aborts the whole save with a message.
										using (FileStream fs = File.Open(dlg.FileName, FileMode.Create))
										{
										}
										File.Delete(dlg.FileName);

										TraceUtil.OperationInfo(stackTrace, "車内ビデオ保存先が設定されました。{0}", dlg.FileName);
									}
									catch (Exception ie)
									{
										TraceUtil.Exception(stackTrace, ie, "FileOpen failed.");
										MessageBox.Show(this,
											"保存できません。保存先を確認してください。\n　\n" + ie.Message + "(" + ie.HResult.ToString() + ")\n",
											"エラー",
											MessageBoxButton.OK, MessageBoxImage.Error);

										return;
									}
									// The next dialog opens in the folder just chosen.
									dlg.InitialDirectory = Path.GetDirectoryName(dlg.FileName);
								}
								catch
								{
								}
							}

							path = dlg.FileName;

							dlg.FileName = $"{saveVM.Start.Value:yyyyMMdd-HHmmss}_{saveVM.End.Value:yyyyMMdd-HHmmss}out.wmv";

							if (this.ViewModel.IsExportShagaiEizou)
							{
								try
								{
									dlg.Title = title2;
									if (!isZip)
									{
										TraceUtil.OperationInfo(stackTrace, "車外ビデオ保存先ダイアログ入力待機中です…");
										if (dlg.ShowDialog(this) != true)
											return;
									}

									// 保存の段階でファイルアクセスエラーはハンドルすること
									try
									{
										using (FileStream fs = File.Open(dlg.FileName, FileMode.Create))
										{
										}
										File.Delete(dlg.FileName);

										TraceUtil.OperationInfo(stackTrace, "車外ビデオ保存先が設定されました。{0}", dlg.FileName);
									}
									catch (Exception ie)
									{
										TraceUtil.Exception(stackTrace, ie, "FileOpen failed.");
										MessageBox.Show(this,
											"保存できません。保存先を確認してください。\n　\n" + ie.Message + "(" + ie.HResult.ToString() + ")\n",
											"エラー",
											MessageBoxButton.OK, MessageBoxImage.Error);

										return;
									}
									dlg.InitialDirectory = Path.GetDirectoryName(dlg.FileName);
								}
								catch
								{
								}
							}

							path2 = dlg.FileName;

							dlg.FileName = $"{saveVM.Start.Value:yyyyMMdd-HHmmss}_{saveVM.End.Value:yyyyMMdd-HHmmss}inout.wmv";

							if (this.ViewModel.IsExportNaigaiEizou)
							{
								try
								{
									dlg.Title = title3;
									if (!isZip)
									{
										TraceUtil.OperationInfo(stackTrace, "車内外ビデオ保存先ダイアログ入力待機中です…");
										if (dlg.ShowDialog(this) != true)
											return;
									}

									// 保存の段階でファイルアクセスエラーはハンドルすること
									try
									{
										using (FileStream fs = File.Open(dlg.FileName, FileMode.Create))
										{
										}
										File.Delete(dlg.FileName);

										TraceUtil.OperationInfo(stackTrace, "車内外ビデオ保存先が設定されました。{0}", dlg.FileName);
									}
									catch (Exception ie)
									{
										TraceUtil.Exception(stackTrace, ie, "FileOpen failed.");
										MessageBox.Show(this,
											"保存できません。保存先を確認してください。\n　\n" + ie.Message + "(" + ie.HResult.ToString() + ")\n",
											"エラー",
											MessageBoxButton.OK, MessageBoxImage.Error);

										return;
									}
									dlg.InitialDirectory = Path.GetDirectoryName(dlg.FileName);
								}
								catch
								{
								}
							}
							// The folder of the last dialog step is kept as the export folder
							// recorded below.
							directory = dlg.InitialDirectory;
							path3 = dlg.FileName;

							//ZIPでの保存の場合はそれぞれのファイルを指定して無理に一つのZIPにしない

							if (isZip)
							{
								// The ZIP path is the only place the user picks in ZIP mode; the
								// three WMV names stay as temporary files packed into it later.
								TraceUtil.OperationInfo(stackTrace, "ZIPファイル保存先ダイアログ入力待機中です…");

								dlg.Title = title4;
								dlg.FileName = $"{saveVM.Start.Value:yyyyMMdd-HHmmss}_{saveVM.End.Value:yyyyMMdd-HHmmss}.zip";
								dlg.Filter = "ローカルファイル|*.zip";
								dlg.DefaultExt = ".zip";

								if (dlg.ShowDialog(this) != true)
									return;
								TraceUtil.OperationInfo(stackTrace, "ZIPファイル保存先が設定されました。{0}", dlg.FileName);

								path4 = dlg.FileName;
							}

							break;
						}
						else
						{
							//パスワードが一致しなかった
							TraceUtil.OperationInfo(stackTrace, "保存認証に失敗しました。");
							passwordDialog = new SetZipPass()
							{
								Owner = this
							};

							if (!(bool)passwordDialog.ShowDialog())
								return;

						}
					}
				}
				else
				{
					//選択されているフォルダを取得

					directory = AppSettings.LocalInput.LastFolder;

					// TMY export starts in the local input folder, falling back to the desktop as
					// in the WMV branch.
					if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
					{
						directory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
						AppSettings.LocalInput.LastFolder = directory;
					}

					dlg.InitialDirectory = directory;

					dlg.FileName = $"{saveVM.Start.Value:yyyyMMdd-HHmmss}_{saveVM.End.Value:yyyyMMdd-HHmmss}.tmy";
					dlg.Filter = "ローカルファイル|*.tmy";
					dlg.DefaultExt = ".tmy";

					TraceUtil.OperationInfo(stackTrace, "TMYファイル保存先ダイアログ入力待機中です…");
					if (dlg.ShowDialog(this) != true)
						return;

					// 保存の段階でファイルアクセスエラーはハンドルすること
					try
					{
						// Creates and deletes an empty file to show the target is writable before
						// the export runs.
						using (FileStream fs = File.Open(dlg.FileName, FileMode.Create))
						{
						}
						File.Delete(dlg.FileName);

						TraceUtil.OperationInfo(stackTrace, "TMYファイル保存先が設定されました。{0}", dlg.FileName);
					}
					catch (Exception ie)
					{
						TraceUtil.Exception(stackTrace, ie, "FileOpen failed.");
						MessageBox.Show(this,
							"保存できません。保存先を確認してください。" + ie.Message + "(" + ie.HResult.ToString() + ")\n",
							"エラー",
							MessageBoxButton.OK, MessageBoxImage.Error);

						return;
					}

					path = dlg.FileName;
					// In TMY mode the recorded export folder is the folder of the chosen .tmy
					// file.
					directory = Path.GetDirectoryName(dlg.FileName);
				}

				//選択フォルダを記録する
				AppSettings.FileExport.LastFolder = directory;

				// The value is read back and checked again so that a missing folder is replaced by
				// the desktop before it is kept.
				directory = AppSettings.FileExport.LastFolder;

				if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
				{
					directory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
					AppSettings.FileExport.LastFolder = directory;
				}

				TraceUtil.OperationInfo(stackTrace, "保存処理を実行しています…");

				TraceUtil.Info(stackTrace, "Try to save movie file '{0}'. {1:h\\:mm\\:ss\\.ff} - {2:h\\:mm\\:ss\\.ff}.  DrawSpeed='{3}'",
						   path + "/" + path2 + "/" + path3, beginVideoTime, endVideoTime, this.ViewModel.IsExportSpeedValue ? "Yes" : "No");

				// Every file left in the temp folder from an earlier run is deleted before the
				// export starts.
				var tmpPath = System.IO.Path.GetTempPath() + @"\valtelin";
				if (!Directory.Exists(tmpPath))
				{
					Directory.CreateDirectory(tmpPath);
				}
				else
				{
					//ゴミを掃除する
					foreach (var p in Directory.EnumerateFiles(tmpPath))
					{
						System.IO.File.Delete(p);
					}
				}

				// The progress window does the actual export and is modal; its result decides
				// success, cancellation or failure.
				m_progress = new ExportProgressWindow
				{
					Owner = this,
					OutputFile = path,
					OutputFile2 = path2,
					OutputFile3 = path3
				};

				// TMY export writes to a single path set on the save object.
				if (!this.ViewModel.IsExportWMV)
				{
					m_progress.Save.TmyFilePath = path;
				}
				// The canvas size is passed along with the mosaic borders, so the export gets the
				// on-screen size those borders were drawn at.
				m_progress.Save.SetData(this.ViewModel, m_MosaicBorders, this.thumb_canvas.ActualWidth, this.thumb_canvas.ActualHeight);
				if (m_progress.ShowDialog() == true)
				{
					//一時ファイルをzipにコピーする
					if (this.ViewModel.IsExportWMV && isZip)
					{
						// Every output that exists is packed into one ZIP at path4, password
						// protected when the password is not empty, and then deleted.
						using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
						{
							if (ZipPass != "")
							{
								zip.Password = ZipPass;
							}
							if (System.IO.File.Exists(path))
							{
								zip.AddFile(path);
							}
							if (System.IO.File.Exists(path2))
							{
								zip.AddFile(path2);
							}
							if (System.IO.File.Exists(path3))
							{
								zip.AddFile(path3);
							}
							zip.Save(path4);
							//一時ファイル削除
							if (System.IO.File.Exists(path))
							{
								System.IO.File.Delete(path);
							}
							if (System.IO.File.Exists(path2))
							{
								System.IO.File.Delete(path2);
							}
							if (System.IO.File.Exists(path3))
							{
								System.IO.File.Delete(path3);
							}
						}
					}

					MessageBox.Show(this, "保存が完了しました。", "情報", MessageBoxButton.OK, MessageBoxImage.Information);

					TraceUtil.OperationInfo(stackTrace, "保存が完了しました。");
				}
				else
				{
					// IsCancel separates a user cancel from a failure; both then delete any
					// partial outputs.
					if (m_progress.IsCancel)
					{
						MessageBox.Show(this, "保存を中断しました。", "情報", MessageBoxButton.OK, MessageBoxImage.Information);
						TraceUtil.OperationInfo(stackTrace, "保存が中断されました。");
					}
					else
					{
						// On failure a report lists the sensor files used. When ErrorMessage is
						// null, both format arguments are null, so the message has no separator
						// and no detail.
						var report = new Report();
						report.AddSaveFiles(m_progress.Save.TargetSensorFiles.Select(t => t.SensorFileInfo.FullName).ToArray());
						this.ShowMessage(string.Format(Messages.保存_失敗, m_progress.ErrorMessage == null ? null : "\r\n\r\n", m_progress.ErrorMessage), null, MessageBoxImage.Error);

						TraceUtil.OperationInfo(stackTrace, "保存が失敗しました。{0}", m_progress.ErrorMessage);
					}
					// Delete errors are only logged, so cleanup cannot hide the result message
					// already shown.
					try
					{
						//一時ファイル削除

						if (System.IO.File.Exists(path))
						{
							System.IO.File.Delete(path);
						}
						if (System.IO.File.Exists(path2))
						{
							System.IO.File.Delete(path2);
						}
						if (System.IO.File.Exists(path3))
						{
							System.IO.File.Delete(path3);
						}
					}
					catch (Exception de)
					{
						TraceUtil.Exception(stackTrace, de, "FileDelete failed.");
					}
				}
			}
			finally
			{
				//tmyの時は外から抽出したファイルと重複しているはずなので、
				//入力ファイルリストの最新化を行う
				if (!this.ViewModel.IsExportWMV)
				{
					// A new TMY file may sit in the input folder, so that folder's list is
					// reloaded.
					UpdateTmyList(AppSettings.LocalInput.LastFolder);
				}
				this.ViewModel.Video.ResumeReady();
				m_IsUiActionStart = false;
			}
		}
		/// <summary>
		/// ビデオの再生が完了したときのイベントハンドラです。
		/// このイベントは非UIスレッドから実行される場合があります。
		/// </summary>
		private void Video_Completed()
		{
			
			// When the video ends, this either stops at the end of the range or opens the next
			// file group and keeps playing.
			TraceUtil.Trace(new StackTrace(true));

			// 開始条件を満たしていなかったら、次のビデオは開かない

			if (this.ViewModel.IsExportMode || this.IsFilteredLastVideo)
			{
				// Export mode and the last filtered video stop here, with step mode off, instead
				// of moving to the next group.
				m_Step = false;

				PauseWithButtonVisible(PausePositionKind.EndOfVideo);

				return;
			}

			
			// The index of the next file group; it is compared with the sensor list to decide
			// whether map points must be loaded.
			var newIndex = this.ViewModel.PlayingFileGroupIndex + 1;
			
			if(m_sensorsList != null && m_sensorsList.Count > 0)
			{
				// Map points for a group load only once; a group already marked loaded is skipped.
				if (m_sensorsList.Count > newIndex && !m_sensorsList[newIndex].IsLoaded)
				{
					try
					{
						//地図のスレッドを起動
						Thread thread = new Thread(ThreadDrawMapPoints);
						// The map drawing thread is given a single-threaded apartment, as WPF
						// objects need.
						thread.SetApartmentState(ApartmentState.STA);
						thread.Start(m_sensorsList[newIndex]);
						// Marked after the thread starts, so a later completion does not start it
						// again; if Start throws, the flag stays false.
						m_sensorsList[newIndex].IsLoaded = true;
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}

			}
			

			// The current speed is kept so it can be set again after the next video opens.
			var speedRate = this.ViewModel.Video.SpeedRate;

			// ビデオを開く。ファイルが見つからない場合などは、開かれない。
			if (!OpenVideoWithProgress(-1, this.ViewModel.PlayingFileGroupIndex + 1, -1, autoPlay: true))
				return;

			// WaitRefresh runs before the speed rate is set again on the new video.
			this.WaitRefresh();
			this.ChangeSpeedRate(speedRate);

			// In step mode the new video is paused and step mode is turned off; otherwise it
			// plays.
			if (m_Step)
			{
				this.ViewModel.Video.Pause();
				m_Step = false;
			}
			else
			{
				this.ViewModel.Video.Play();
			}
			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// ビデオの再生中にエラーが発生したときのイベントハンドラです。
		/// このイベントは非UIスレッドから実行される場合があります。
		/// </summary>
		/// <param name="errorMessage">エラーの概要</param>
		private void Video_PlayFailed(string errorMessage)
		{
			// Invoke runs the message box on the UI thread and blocks the calling thread until it
			// closes.
			this.Dispatcher.Invoke((Action)(() =>
			{
				MessageBox.Show(this, errorMessage, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
			}));
		}

		/// <summary>
		/// 走行日時または再生区間の開始・終了日時の値が変更されたときの処理です。
		/// </summary>
		/// <param name="sender">イベントの発生元</param>
		/// <param name="e">イベントの状態</param>
		private void TimePicker_OnValueChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			// Indicators are only redrawn when the save range is valid.
			if (!this.ViewModel.SaveViewModel.IsValid)
				return;

			UpdateIndicators();
		}

		/// <summary>
		/// タイムラインの上のプロットエリアでマウスボタンが押されたときの処理です。
		/// </summary>
		/// <param name="sender">イベントの発生元</param>
		/// <param name="e">イベントの状態</param>
		private void borderGraph_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Ignored while another UI action holds the flag; every return path below clears it
			// again.
			if (m_IsUiActionStart) return;
			m_IsUiActionStart = true;
			var inX = e.GetPosition(borderGraph).X;
			var inY = e.GetPosition(borderGraph).Y;
			// Clicks on the axes or margins, outside the plot area, do nothing.
			if ((inX < GraphPlot.ActualModel.PlotArea.Left || inX > GraphPlot.ActualModel.PlotArea.Right ||
				 inY < GraphPlot.ActualModel.PlotArea.Top || inY > GraphPlot.ActualModel.PlotArea.Bottom))
			{
				m_IsUiActionStart = false;
				return;
			}


			m_Step = false;

			// InverseTransform turns the pixel X into an axis value, which ToDateTime turns into a
			// timestamp.
			var timeStamp = DateTimeAxis.ToDateTime(m_TimeLineAxisModel.InverseTransform(e.GetPosition(borderGraph).X));

			//書き出しモードの場合は位置をフィルターする
			if (this.ViewModel.IsExportMode)
			{
				var save = this.ViewModel.SaveViewModel;
				// In export mode, clicks before save.Min or after save.Max are ignored.
				if (save.Min > timeStamp)
				{
					m_IsUiActionStart = false;
					return;
				}
				if (save.Max < timeStamp)
				{
					m_IsUiActionStart = false;
					return;
				}
			}

			try
			{
				// Rewind is suspended during the jump and resumed in finally, even if the jump
				// throws.
				this.SuspendRewind();

				// Playback continues after the jump only if the video was running; a null result
				// means no jump took place, so the graph is not scrolled.
				var jumpTo = JumpToTimeStamp(timeStamp, this.ViewModel.Video.State == VideoState.Running, false, false);
				if (jumpTo != null)
					this.ScrollSensorGraph(jumpTo.Value, true);

			}
			finally
			{
				// In export mode the video pauses after the jump and commands are re-queried, so
				// buttons match the paused state.
				this.ResumeRewind(true);

				if (this.ViewModel.IsExportMode)
				{
					PauseWithButtonVisible(null);

					CommandManager.InvalidateRequerySuggested();
				}

			}
			m_IsUiActionStart = false;
		}

		/// <summary>
		/// ズームバーが変更された時の処理です。
		/// </summary>
		/// <param name="sender">イベントの発生元</param>
		/// <param name="e">イベントの状態</param>
		private void GraphScrollBar_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// The visible window spans one LargeChange from the bar value: value 100 with
			// LargeChange 60 shows 100 to 160 in axis units.
			m_TimeLineAxisModel.Zoom(e.NewValue, e.NewValue + this.GraphScrollBar.LargeChange);
		}

		/// <summary>
		/// 描画領域が変更された時の処理です。
		/// </summary>
		/// <param name="sender">イベントの発生元</param>
		/// <param name="e">イベントの状態</param>
		private void TimeLineAxis_AxisChanged(object sender, AxisChangedEventArgs e)
		{
			// Redraws without updating the plot data.
			GraphPlot.InvalidatePlot(false);
		}

		/// <summary>
		/// 表示範囲が変更された時の処理です。
		/// </summary>
		/// <param name="sender">イベントの発生元</param>
		/// <param name="e">イベントの状態</param>
		private void TimeLineAxis_TransformChanged(object sender, EventArgs e)
		{
			UpdateIndicators();
		}

		/// <summary>
		/// マウスボタンが押された状態で移動し始めた時の処理です。
		/// </summary>
		/// <param name="sender">イベントの発生元</param>
		/// <param name="e">イベントの状態</param>
		private void MoviePosition_OnDragStarted(object sender, DragStartedEventArgs e)
		{
			// Starts a drag of the playback position bar; playback and rewind are suspended until
			// the drag completes.
			if (m_IsUiActionStart) return;
			m_IsUiActionStart = true;
			CommandManager.InvalidateRequerySuggested();
			m_Step = false;

			this.SuspendPlayAndRewind(false);
		}

		/// <summary>
		/// マウスボタンが押された状態でマウスが移動した時の処理です。
		/// </summary>
		/// <param name="sender">イベントの発生元</param>
		/// <param name="e">イベントの状態</param>
		private void MoviePosition_OnDragDelta(object sender, DragDeltaEventArgs e)
		{
			m_IsUiActionStart = true;

			// The left column's width is the bar's pixel position; a non-absolute width counts as
			// zero.
			var inX0 = this.MoviePositionLeft.Width.IsAbsolute ? this.MoviePositionLeft.Width.Value : 0.0;
			var inX1 = e.HorizontalChange;

			// The new width is clamped to the plot area's left and right edges.
			this.MoviePositionLeft.Width = new GridLength(Math.Min(Math.Max(inX0 + inX1, GraphPlot.ActualModel.PlotArea.Left), GraphPlot.ActualModel.PlotArea.Right));

			// The timestamp is taken from the width read before this move was applied.
			var timeStamp = DateTimeAxis.ToDateTime(m_TimeLineAxisModel.InverseTransform(new Point(inX0, 0.0).ToScreenPoint().X));

			if (this.Cursor != Cursors.Wait)
			{
				// Limits seeks while dragging: a seek runs when the counter reaches zero, then it
				// restarts at 5, so one event in six seeks. No seek runs while the wait cursor is
				// shown.
				if (PlayStep-- <= 0)
				{
					PlayStep = 5;
					JumpToTimeStamp(timeStamp, false, true, false, null, false);
				}
			}
		}

		/// <summary>
		/// マウスボタンが押された状態での移動が終了した時の処理です。
		/// </summary>
		/// <param name="sender">イベントの発生元</param>
		/// <param name="e">イベントの状態</param>
		private void MoviePosition_OnDragCompleted(object sender, DragCompletedEventArgs e)
		{
			m_IsUiActionStart = true;
			var inX0 = this.MoviePositionLeft.Width.IsAbsolute ? this.MoviePositionLeft.Width.Value : 0.0;
			// The final bar position gives the timestamp for the last jump.
			var timeStamp = DateTimeAxis.ToDateTime(m_TimeLineAxisModel.InverseTransform(new Point(inX0, 0.0).ToScreenPoint().X));

			// Playback goes on after the drag only if the video was running before the drag began,
			// as kept in m_PreDragVideoState.
			var jumpTo = JumpToTimeStamp(timeStamp, m_PreDragVideoState == VideoState.Running, false, false);
			if (jumpTo != null)
				this.ScrollSensorGraph(jumpTo.Value, true);

			// Resumes what the drag-start handler suspended.
			this.ResumePlayAndRewind(false, false);

			m_IsUiActionStart = false;
		}

		/// <summary>
		/// 書き出し時の切り出し範囲指定が有効かどうかを確認する
		/// </summary>
		private bool chkIndex(int GroupIndex, int TargetIndex)
		{
			// Returns true when any boundary between the current group and the target group has a
			// time gap over one second.
			bool b = false;
			int cnt = GroupIndex;

			var g = m_AllGroups;

			//書きだし範囲が同一グループの場合は処理不要
			if (TargetIndex == GroupIndex)
			{
				// A target in the same group has no boundary to cross, so the result is false.
				return false;
			}
			else if (TargetIndex < GroupIndex)
			{
				//前のグループに飛んで行った場合
				while (cnt > 0)
				{
					// Walking back from the current group, each boundary from the current group
					// down to the one just after the target is checked. Example: current 3, target
					// 1 checks g[2] to g[3], then g[1] to g[2], and stops at cnt 1.
					if(TargetIndex < cnt)
					{
						//飛んでいった先のグループが一つグループアレイに追加されている。
						if(g[cnt - 1].LastTimeStamp < g[cnt].FirstTimeStamp.AddSeconds(-1))
						{
							b = true;
							break;
						}
					}

					cnt--;
				}
			}
			else
			{
				//後ろのグループに飛んで行った場合
				while (cnt < g.Count - 1)
				{
					// Going forward, each boundary from the current group up to the one just
					// before the target is checked; a next group starting more than one second
					// after the last one ends counts as a gap.
					if (TargetIndex > cnt)
					{
						//飛んでいった先のグループが一つグループアレイに追加されている。
						if (g[cnt + 1].FirstTimeStamp > g[cnt].LastTimeStamp.AddSeconds(1))
						{
							b = true;
							break;
						}
					}

					cnt++;
				}
			}
			// False also when every boundary crossed is at most one second apart.
			return b;
		}
		
		/// <summary>
		/// 書き出し開始時刻を示すバーを移動し始めた時に呼ばれます。
		/// </summary>
		/// <param name="sender">イベントの発生元</param>
		/// <param name="e">イベントの状態</param>
		private void ExportBegin_OnDragStarted(object sender, DragStartedEventArgs e)
		{
			// Starts a drag of the export-begin bar with the same guard and step reset as the
			// position-bar drag.
			if (m_IsUiActionStart) return;
			m_IsUiActionStart = true;
			CommandManager.InvalidateRequerySuggested();
			m_Step = false;


			var save = this.ViewModel.SaveViewModel;

			// The timestamp under the playback bar is kept in CurDraggingTime for the rest of the
			// drag.
			var inX0 = this.MoviePositionLeft.Width.IsAbsolute ? this.MoviePositionLeft.Width.Value : 0.0;
			//バー操作中の時刻を記録しておく
			CurDraggingTime = DateTimeAxis.ToDateTime(m_TimeLineAxisModel.InverseTransform(new Point(inX0, 0.0).ToScreenPoint().X));
			// The start time is read 10 units right of the begin bar's column width; a
			// non-absolute width gives zero.
			inX0 = this.ExportBeginLeft.Width.IsAbsolute ? this.ExportBeginLeft.Width.Value + 10.0d : 0.0;

			// The save range's start moves to that timestamp right away.
			save.UpdateStart(DateTimeAxis.ToDateTime(m_TimeLineAxisModel.InverseTransform(new Point(inX0, 0.0).ToScreenPoint().X)));

			//ドラッグ対象項目の表示位置を前面に移動する
			//同じ時刻に書き出し開始と位置調整のバーがある場合に、ドラッグ対象であることを明確にするため。
			int zindex = Panel.GetZIndex(this.LGrid);

			// With z-index z, the bar grid gets 6 - z, so repeated drags toggle between two
			// layers, e.g. 2 and 4.
			Panel.SetZIndex(this.LGrid, 6 - zindex);

			// Playback and rewind stay suspended for the rest of this drag.
			this.SuspendPlayAndRewind(true);
		}
	}
}
