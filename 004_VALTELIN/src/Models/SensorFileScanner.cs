/*
 * Finds the videos in a folder, loads a sensor file for each one and joins the loaded files into
 * groups ordered by time. ScanFolderAsync lists the videos ending in "m.mov" on a worker thread
 * and hands them to ScanResult. The ScanResult constructor loads a first batch, builds groups from
 * it and returns. Any files left over load in the background, and the groups are then rebuilt from
 * every file. Callers read the partial results straight away and await AskCompleted to wait for
 * the full set.
 */
using VALTELIN.Common;
using VALTELIN.Common.Extensions; 
using VALTELIN.Properties;
using VALTELIN.Settings;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace VALTELIN.Models
{
    /// <summary>
    /// センサーファイル読込
    /// </summary>
    public class SensorFileScanner
    {
        //指定フォルダ配下のセンサーファイルを列挙して、
        //全てのファイルを読み込む
        public async Task<ScanResult> ScanFolderAsync(string folderPath, int initialReadCount = 10)
        {
            // The listing and the first-batch load run on a worker task, so an exception thrown by
            // the ScanResult constructor only reaches the caller when this method is awaited.
            return await Task.Factory.StartNew(() =>
            {
                var outsideVideoFilePaths = GetOutsideVideoFilePaths(folderPath);
                return new ScanResult(folderPath, outsideVideoFilePaths, initialReadCount);
            });
        }

        //MOVファイルパスを抽出
        private List<string> GetOutsideVideoFilePaths(string folderPath)
        {
            // When a video subfolder name is configured the search looks in that subfolder,
            // otherwise in the folder itself; paths are sorted so the first batch follows name
            // order.
            return Directory
                .GetFiles(AppSettings.FileInput.VideoFolderName.Length > 0 ? Path.Combine(folderPath, AppSettings.FileInput.VideoFolderName) : folderPath, "*m.mov")
                .OrderBy(t => t).ToList();
        }

        /// <summary>
        /// センサーファイル読込結果
        /// </summary>
        public class ScanResult
        {
            public string FolderName { get; private set; }

            public string DecryptFolderPath { get; private set; }

            public List<string> OutsideVideoFilePaths { get; private set; }

            public Exception Exception { get; private set; }

            public bool IsCompleted { get; private set; }

            // Loads the files left after the first batch; null when the first batch held them all.
            private Task m_RemainingLoadTask;

            public ConcurrentBag<SensorFile> SensorFiles { get; private set; } = new ConcurrentBag<SensorFile>();
            public List<SensorFileGroup> SensorFileGroups { get; private set; } = new List<SensorFileGroup>();

            internal ScanResult(string folderName, List<string> outsideVideoFilePaths, int initialReadCount)
            {
                // Captured once here and passed to every warning logged by the constructor.
                var stackTrace = new System.Diagnostics.StackTrace(true); // スタックトレース取得

                FolderName = folderName;
                OutsideVideoFilePaths = outsideVideoFilePaths;
                // Zero matching videos counts as a failed scan, and the constructor throws before
                // any load is tried.
                var count = outsideVideoFilePaths.Count;
                if(count == 0)
                {
                    TraceUtil.Warn(stackTrace, "Empty folder, video file not found.");
                    throw new Exception(Messages.センサーファイル読込_全ファイル読込失敗
                            .AppendDetailMessage(Exception?.GetBaseException()?.Message));
                }

                var index = 0;
                var fileRead = 0;
                // Files are tried in order until one loads; afterwards index points just past that
                // file, and files that failed are not retried.
                for(; fileRead == 0 && index < count; index++)
                {
                    try{ if(LoadSensorFile(outsideVideoFilePaths[index])) fileRead++; }
                        catch(CryptographicException cex)
                        {
                            // On a decryption error, the last file in the list is also tried; if
                            // it loads, the error is marked "MixedPassword" before being rethrown,
                            // and any error from that second try is ignored.
                            try { if(LoadSensorFile(outsideVideoFilePaths[count - 1])) cex.Data.Add("MixedPassword", true); }
                            catch{ }
                            throw cex;
                        }
                }

                // The search above reached the end of the list and every file failed without a
                // decryption error, so no file was loaded.
                if(fileRead == 0)
                {
                    TraceUtil.Warn(stackTrace, "Empty folder, could not load any files.");
                    throw new Exception(Messages.センサーファイル読込_全ファイル読込失敗
                        .AppendDetailMessage(Exception.GetBaseException().Message));
                }

                // Fills the first batch up to initialReadCount files. For example, with 25 files,
                // a count of 10 and a success at index 0: index is 1, near = min(9, 24) = 9, files
                // 1 to 9 load in parallel and index becomes 10.
                var near = Math.Min(initialReadCount - fileRead, count - index);
                Parallel.ForEach(outsideVideoFilePaths.Skip(index).Take(near), file => LoadSensorFile(file));
                index += near;
                // Groups are built from the first batch so the caller can use them before the
                // background load finishes.
                CreateSensorFileGroup();

                //一部ファイル読み込み。残りのファイルを読み込む。
                if(index < count)
                {
                    // The constructor returns with partial results; IsCompleted turns true only
                    // after the remaining files load and groups are rebuilt from all files. A
                    // failure there (e.g. a decryption error) is passed on by AskCompleted.
                    m_RemainingLoadTask = Task.Factory.StartNew(() => {
                        // Loads every file from index onward, which the first batch did not reach.
                        Parallel.ForEach(outsideVideoFilePaths.Skip(index), file => LoadSensorFile(file));
                        CreateSensorFileGroup();
                        IsCompleted = true;
                    });
                    // Returns without setting IsCompleted; the background task sets it once the
                    // groups have been rebuilt from all files.
                    return;
                }
                //一部ファイル読み込み。読み込み完了。
                IsCompleted = true;
            }
            /// <summary>
            /// センサーファイルを読み込み
            /// </summary>
            /// <param name="outsideVideoFileName"></param>
            private bool LoadSensorFile(string outsideVideoFileName)
            {
                var stackTrace = new System.Diagnostics.StackTrace(true); 
                try
                {
                    // The decrypt folder found by the first successful load is passed to each
                    // later file.
                    var file = new SensorFile (outsideVideoFileName, DecryptFolderPath);
                    SensorFiles.Add(file);
                    // Only the first successful file sets the decrypt folder; later values are
                    // ignored.
                    DecryptFolderPath = DecryptFolderPath ?? file.DecryptFolderPath;
                    return true;
                }
                catch (FileNotFoundException e)
                {
                    TraceUtil.Warn(stackTrace, "Cannot open video data file '{0}'. {1}", outsideVideoFileName, e.Message);
                    // Only the first error is kept; this file is skipped and loading carries on
                    // with the others.
                    Exception = Exception ?? e;
                }
                catch (CryptographicException e)
                {
                    TraceUtil.Warn(stackTrace, "暗号化ビデオファイル「{0}」の復号エラー。{1}", Path.ChangeExtension(outsideVideoFileName, "MOV"), e.Message);
                    // Decryption errors are not swallowed like other failures; they stop the
                    // current load and pass up to the caller.
                    throw;
                }
                catch (Exception e)
                {
                    TraceUtil.Exception(stackTrace, e, "Cannot open sensor data file '{0}'.", outsideVideoFileName);
                    Exception = Exception ?? e;
                }
                return false;
            }

            /// <summary>
            /// SensorFileを全て読み込んだ時点で呼び出します。
            /// 連続する SensorFile を SensorFileGroup にまとめます。
            /// </summary>
            private void CreateSensorFileGroup()
            {
                List<SensorFileGroup> sensorFileGroups = new List<SensorFileGroup>();
                SensorFileGroup currentGroup = null;
                bool prevIsRunning = false;
                // Files grouped by the earlier call for the first batch already carry their zero
                // data, summed speeds and running states, so only files new to this call get them.
                var groupedFiles = new HashSet<SensorFile>(SensorFileGroups.SelectMany(g => g.Files));
                // The bag has no order, so files are sorted by first timestamp before grouping.
                foreach (var file in SensorFiles.OrderBy(f => f.FirstTimeStamp))
                {
                    // Files grouped by the earlier call are left as they are; only files new to
                    // this call are changed.
                    var isNewFile = !groupedFiles.Contains(file);
                    if ( currentGroup == null ){
                        //--最初のファイル
                        file.SensorDatas.First().Speed = 0;
                        if (isNewFile) file.AddBeforeZeroData();
                        currentGroup = new SensorFileGroup(file);
                    }
                    else if (currentGroup.CannotAddFile(file))
                    {
                        //--グループに追加できない場合
                        if (isNewFile)
                        {
                            // The file closing the group is marked not running at its end and gets
                            // trailing zero data.
                            currentGroup.Files.Last().SensorDatas.Last().IsRunning = false;
                            currentGroup.Files.Last().AddAfterZeroData();
                        }
                        sensorFileGroups.Add(currentGroup);
                        file.SensorDatas.First().Speed = 0;
                        if (isNewFile) file.AddBeforeZeroData();
                        currentGroup = new SensorFileGroup(file);
                    }
                    else
                    {
                        //--同じ秒が連続した場合は、その秒のデータを足し合わせる
                        if (isNewFile && currentGroup.IsSameSecData(file))
                        {
                            // When the two files share a second, both boundary data get the summed
                            // speed. For example, 3 and 4 both become 7.
                            var speed = currentGroup.Files.Last().SensorDatas.Last().Speed + file.SensorDatas.First().Speed;
                            currentGroup.Files.Last().SensorDatas.Last().Speed = speed;
                            file.SensorDatas.First().Speed = speed;
                        }
                        // Even when the file can join, the current group is closed and a new group
                        // is started with this file.
                        sensorFileGroups.Add(currentGroup);
                        currentGroup = new SensorFileGroup(file);
                    }
                    foreach(var datum in file.SensorDatas)
                    {
                        // A datum whose m_iIsRunning is 1 takes the IsRunning value of the datum
                        // before it, and that state carries across files in timestamp order.
                        if (isNewFile && datum.m_iIsRunning == 1) datum.IsRunning = prevIsRunning;
                        prevIsRunning = datum.IsRunning;
                    }
                    file.SetFilterTargetFlag();
                }
                if (currentGroup != null) sensorFileGroups.Add(currentGroup);
                // The whole list is replaced at once, so readers see either the old groups or the
                // new ones.
                SensorFileGroups = sensorFileGroups;
            }

            public async Task<bool> AskCompleted()
            {
                return await Task.Run(async () =>
                {
                    // Checks once a second. It returns at once if loading had already finished in
                    // the constructor.
                    while (!IsCompleted)
                    {
                        // A failed load never sets IsCompleted; awaiting it rethrows its error.
                        if (m_RemainingLoadTask.IsFaulted) await m_RemainingLoadTask;
                        await Task.Delay(1000);
                    }
                    return true;
                });
            }
        }
    }
}
