/*
 * Builds a password-protected ZIP report in a Report folder beside the settings folder. It
 * contains the recent log and config files, one JSON file of application event-log entries per
 * day, and JSON dumps of the OS, video controller and codec files. CreateReportFileAsync runs the
 * work on the thread pool with a token source kept in a field so Cancel can signal it.
 * Cancellation is checked between steps and during saving and surfaces as
 * OperationCanceledException. A second concurrent call replaces the field, so Cancel then reaches
 * only the newest report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ionic.Zip;
using VALTELIN.Common;
using VALTELIN.Common.Extensions;
using VALTELIN.Common.Management;
using VALTELIN.Settings;

namespace VALTELIN.Models
{
	/// <summary>
	/// 動作レポート（原因調査用のデータファイル）を作成するクラスです。
	/// </summary>
	public class Help
	{
		private CancellationTokenSource m_CancelTokenSource;

		/// <summary>
		/// 動作レポートの保存先フォルダ（ログ・設定フォルダと同じ場所の Report）
		/// </summary>
		private static string ReportFolderPath => Path.Combine(Path.GetDirectoryName(AppSettings.FolderPath), "Report");

		/// <summary>
		/// ログフォルダ
		/// </summary>
		private static string LogFolderPath => Path.Combine(Path.GetDirectoryName(AppSettings.FolderPath), "Log");

		/// <summary>
		/// 過去 PastDayCountInReportFile 日分のログ・設定・イベントログ、PC の情報、Report のデータベースを
		/// パスワード付き ZIP ファイルにまとめます。
		/// </summary>
		/// <param name="password">ZIP ファイルのパスワード</param>
		/// <returns>作成したファイルのパス</returns>
		public async Task<string> CreateReportFileAsync(string password)
		{
			using (m_CancelTokenSource = new CancellationTokenSource())
			{
				CancellationToken token = m_CancelTokenSource.Token;
				try
				{
					return await Task.Run(() => CreateReportFile(password, token), token);
				}
				finally
				{
					// The field is cleared before the using block disposes the source, so a later
					// Cancel does nothing rather than touching a disposed source.
					m_CancelTokenSource = null;
				}
			}
		}

		/// <summary>
		/// 作成中の動作レポートをキャンセルします（CreateReportFileAsync は OperationCanceledException で終わります）。
		/// </summary>
		public void Cancel()
		{
			m_CancelTokenSource?.Cancel();
		}

		private string CreateReportFile(string password, CancellationToken token)
		{
			StackTrace stackTrace = new StackTrace(true);
			int dayCount = AppSettings.UserPreference.PastDayCountInReportFile;
			// since is midnight dayCount - 1 days ago. For example, dayCount 3 on the 10th covers
			// the 8th through today. A dayCount of 0 or less puts since after today, so no days
			// are covered.
			DateTime since = DateTime.Today.AddDays(1 - dayCount);
			Directory.CreateDirectory(ReportFolderPath);
			string reportFilePath = Path.Combine(ReportFolderPath, $"VALTELIN_Report_{DateTime.Now:yyyyMMddHHmmss}.zip");
			using (ZipFile zip = new ZipFile())
			{
				zip.Password = password;
				// ログと設定は期間内に更新されたファイルのみ（設定フォルダにある Report のデータベースは常に）
				foreach (var (folder, entryFolder) in new[] { (LogFolderPath, "Log"), (AppSettings.FolderPath, "Config") })
				{
					if (!Directory.Exists(folder))
					{
						continue;
					}
					// The Report database is included whatever its date. Files are added flat
					// under the Log or Config entry folder.
					foreach (string file in Directory.EnumerateFiles(folder).Where(file => File.GetLastWriteTime(file) >= since || file == Report.DatabaseFilePath))
					{
						zip.AddFile(file, entryFolder);
					}
				}
				token.ThrowIfCancellationRequested();
				for (DateTime date = since; date <= DateTime.Today; date = date.AddDays(1))
				{
					zip.AddEntry($"EventLog/Application_{date:yyyyMMdd}.json", Win32NTLogEvent.GetApplicationLogEvents(date).SerializeJson(isIndent: true));
					token.ThrowIfCancellationRequested();
				}
				zip.AddEntry("System/OperatingSystem.json", Win32OperatingSystem.GetInstance().SerializeJson(isIndent: true));
				zip.AddEntry("System/VideoController.json", Win32VideoController.GetInstance().SerializeJson(isIndent: true));
				zip.AddEntry("System/CodecFile.json", Win32CodecFile.GetInstances().SerializeJson(isIndent: true));
				token.ThrowIfCancellationRequested();
				// Setting e.Cancel from the token stops Save partway. The check after the using
				// block then turns that into an exception instead of returning the path.
				zip.SaveProgress += (sender, e) => e.Cancel = token.IsCancellationRequested;
				zip.Save(reportFilePath);
			}
			token.ThrowIfCancellationRequested();
			TraceUtil.Info(stackTrace, "動作レポートを作成しました。{0}", reportFilePath);
			return reportFilePath;
		}
	}
}
