using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using VALTELIN.Settings;

namespace VALTELIN.Models
{
    /// <summary>
    /// センサーファイルをテキスト化して、設定フォルダのデータベースに保存するクラスです。
    /// </summary>
    public class Report
    {
        /// <summary>
        /// データベースファイルパス（設定フォルダ）
        /// </summary>
        public static string DatabaseFilePath => Path.Combine(AppSettings.FolderPath, "Report.db");

        /// <summary>
        /// フォルダに含まれているセンサーファイルをデータベースに保存します。
        /// </summary>
        /// <param name="folder">スキャンフォルダ（ビデオは VideoFolderName の下）</param>
        /// <returns>保存したファイル数</returns>
        public Task<int> AddFolderDumpFileAsync(string folder)
        {
            // Only .bin files directly under VideoFolderName are read, not subfolders. The
            // extension is matched ignoring case. A missing folder throws.
            return Task.Run(() => AddFiles("Folder", Directory.EnumerateFiles(Path.Combine(folder, AppSettings.FileInput.VideoFolderName))
                .Where(filePath => Path.GetExtension(filePath).Equals(".bin", StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// 保存（切り出し）に失敗したセンサーファイルをデータベースに保存します。
        /// </summary>
        /// <param name="sensorFilePaths">センサーファイルパス</param>
        /// <returns>保存したファイル数</returns>
        public int AddSaveFiles(string[] sensorFilePaths)
        {
            return AddFiles("SaveFailure", sensorFilePaths);
        }

        /// <summary>
        /// ファイルの内容をBase64のテキストにして保存します。存在しないファイル（センサーファイルの無いビデオ）は飛ばします。
        /// </summary>
        private int AddFiles(string kind, IEnumerable<string> filePaths)
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = DatabaseFilePath };
            using (var connection = new SqliteConnection(builder.ToString()))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // The table is created on each call, so the first call on a new database file
                    // also works.
                    command.CommandText = "CREATE TABLE IF NOT EXISTS SensorFile (Id INTEGER PRIMARY KEY, Kind TEXT NOT NULL, FilePath TEXT NOT NULL, Data TEXT NOT NULL, CreatedAt TEXT NOT NULL)";
                    command.ExecuteNonQuery();
                }

                int count = 0;
                // All inserts of one call share a transaction. An exception before Commit rolls
                // back every row of that call.
                using (var transaction = connection.BeginTransaction())
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "INSERT INTO SensorFile (Kind, FilePath, Data, CreatedAt) VALUES ($kind, $filePath, $data, $createdAt)";
                    // A file deleted after this check still makes ReadAllBytes throw.
                    foreach (var filePath in filePaths.Where(File.Exists))
                    {
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("$kind", kind);
                        command.Parameters.AddWithValue("$filePath", filePath);
                        // Base64 grows the data by a third: 3 bytes become 4 characters.
                        command.Parameters.AddWithValue("$data", Convert.ToBase64String(File.ReadAllBytes(filePath)));
                        // The "o" format is round-trip ISO 8601, so the text sorts by time.
                        command.Parameters.AddWithValue("$createdAt", DateTime.Now.ToString("o"));
                        command.ExecuteNonQuery();
                        ++count;
                    }
                    transaction.Commit();
                }
                return count;
            }
        }
    }
}
