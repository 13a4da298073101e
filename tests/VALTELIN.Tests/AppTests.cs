/*
 * Checks, without WPF, the folder scanner, the settings defaults and the Report database. Each
 * test works in its own random temporary folder. The constructor moves the machine's FileInput and
 * UserPreference settings files aside with a ".test" suffix, so AppSettings falls back to its
 * defaults. Dispose deletes the folder, removes this folder's rows from Report.db and moves the
 * settings files back. Row reads and deletes go through ExecuteOnRows, which binds $folder to the
 * folder path plus "%", so only rows whose FilePath starts with this folder are touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using VALTELIN.Models;
using VALTELIN.Properties;
using VALTELIN.Settings;
using Xunit;

namespace VALTELIN.Tests
{
    /// <summary>Jobs of 004 that run without WPF: folder scan, settings defaults, Report.</summary>
    public class AppTests : IDisposable
    {
        /// <summary>
        /// Random per instance, and xUnit builds a new instance for each test, so no two tests
        /// share a folder or database rows.
        /// </summary>
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        /// <summary>The machine-wide settings files the defaults test needs absent; moved aside and put back, not deleted.</summary>
        private static readonly string[] s_SettingsFiles = { "FileInput", "UserPreference" };

        public AppTests()
        {
            Directory.CreateDirectory(m_Folder);
            foreach (var name in s_SettingsFiles)
            {
                var path = Path.Combine(AppSettings.FolderPath, name + ".config.json");
                // Only existing files are moved, and Dispose moves back only files that carry the
                // ".test" suffix, so a machine without settings files stays without them.
                if (File.Exists(path)) File.Move(path, path + ".test");
            }
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
            // Rows that the Report tests added for this folder are removed from the machine's Report.db.
            if (File.Exists(Report.DatabaseFilePath)) ExecuteOnRows("DELETE FROM SensorFile WHERE FilePath LIKE $folder", command => command.ExecuteNonQuery());
            foreach (var name in s_SettingsFiles)
            {
                var path = Path.Combine(AppSettings.FolderPath, name + ".config.json");
                if (File.Exists(path + ".test")) File.Move(path + ".test", path);
            }
        }

        [Fact]
        public async Task ScanFolder_WithoutOutsideVideo_FailsWithMessage()
        {
            File.WriteAllText(Path.Combine(m_Folder, "20200101_120000S.MOV"), "cabin only");

            // The folder's only file ends in "S.MOV". Assert.ThrowsAsync<Exception> needs exactly
            // Exception, not a derived type, and its message must equal the resource text.
            var ex = await Assert.ThrowsAsync<Exception>(() => new SensorFileScanner().ScanFolderAsync(m_Folder));

            Assert.Equal(Messages.センサーファイル読込_全ファイル読込失敗, ex.Message);
        }

        [Fact]
        public void Settings_WithoutFile_ComeFromDefaults()
        {
            // Expected defaults are a 400 ms rewind, a 30-day tile cache and port 10042, read
            // while the constructor has the settings files moved aside.
            Assert.Equal(400.0, AppSettings.FileInput.RewindBackMilliseconds);
            Assert.Equal(TimeSpan.FromDays(30), AppSettings.UserPreference.MapTileImageCacheExpiration);
            Assert.Equal(10042, AppSettings.UserPreference.ServicePortNo);
        }

        [Fact]
        public async Task Report_StoresSensorFilesOfFolder()
        {
            var sensor = new byte[] { 0x14, 0x01, 0x01, 0x12, 0x00, 0x00, 0xFF };
            File.WriteAllBytes(Path.Combine(m_Folder, "20200101_120000M.BIN"), sensor);
            File.WriteAllBytes(Path.Combine(m_Folder, "20200101_120000M.MOV"), new byte[] { 1, 2, 3 });

            // A .BIN and a .MOV share one recording name. One row is expected, of Kind "Folder",
            // whose Data holds the .BIN bytes in Base64.
            var stored = await new Report().AddFolderDumpFileAsync(m_Folder);

            Assert.Equal(1, stored);
            var rows = ReadRows();
            Assert.Equal(new[] { "Folder" }, rows.ConvertAll(row => row.Kind));
            Assert.Equal(sensor, Convert.FromBase64String(rows[0].Data));
        }

        [Fact]
        public void Report_SaveFiles_SkipsMissingSensorFile()
        {
            var sensorPath = Path.Combine(m_Folder, "20200101_120000M.BIN");
            File.WriteAllBytes(sensorPath, new byte[] { 9, 8, 7 });

            // One path exists and one does not. The count of 1 and the single row show that the
            // missing file is skipped and the existing one is stored with Kind "SaveFailure".
            var stored = new Report().AddSaveFiles(new[] { sensorPath, Path.Combine(m_Folder, "20200101_120500M.BIN") });

            Assert.Equal(1, stored);
            var rows = ReadRows();
            Assert.Single(rows);
            Assert.Equal(("SaveFailure", sensorPath), (rows[0].Kind, rows[0].FilePath));
        }

        /// <summary>Rows of this test's folder, read from the database file in the settings folder.</summary>
        private List<(string Kind, string FilePath, string Data)> ReadRows()
        {
            var rows = new List<(string, string, string)>();
            // Ordered by Id so rows come back in the order they were stored, and rows[0] is the
            // first file.
            ExecuteOnRows("SELECT Kind, FilePath, Data FROM SensorFile WHERE FilePath LIKE $folder ORDER BY Id", command =>
            {
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
                    }
                }
            });
            return rows;
        }

        /// <summary>Runs SQL on the rows of this test's folder ($folder) in the database file in the settings folder.</summary>
        private void ExecuteOnRows(string sql, Action<SqliteCommand> execute)
        {
            // A new connection is opened for each call and closed on return. The parameter is
            // bound here, so every SQL passed in must refer to $folder.
            using (var connection = new SqliteConnection("Data Source=" + Report.DatabaseFilePath))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                // The trailing % makes LIKE a prefix match, so any file path under the folder
                // matches, such as the folder path followed by "/20200101_120000M.BIN".
                command.Parameters.AddWithValue("$folder", m_Folder + "%");
                execute(command);
            }
        }
    }
}
