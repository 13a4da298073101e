/*
 * Holds sensor files that are adjacent in time and reports the group's span from the first file's
 * first timestamp to the last file's last timestamp, so Files is expected to be in time order.
 * ToObservableSensorFileGroups links neighbouring groups whose gap is within the sensor interval
 * into a run and stores the run's first and last group on each member; CheckInRange needs those
 * links. DecryptVideoFile decrypts a group's videos and starts a background decrypt of the next
 * group, kept in that group's m_DecryptTask.
 */
using VALTELIN.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace VALTELIN.Models
{
    /// <summary>
    /// センサー情報ファイルのグループ。
    /// </summary>
    /// <remarks>時刻が隣接するsensorファイルをまとめたもの</remarks>
    public class SensorFileGroup
    {
        /// <summary>
        /// Background decrypt that another group's DecryptVideoFile started for this group; it is
        /// null when none is pending and is reset to null by a continuation when it ends.
        /// </summary>
        private Task m_DecryptTask;

        /// <summary>
        /// センサー情報ファイルリストの取得。
        /// </summary>
        public List<SensorFile> Files { get; private set; }

        /// <summary>
        /// センサーファイルリストの最小日時を取得。
        /// </summary>
        public DateTime FirstTimeStamp => Files.First().FirstTimeStamp;

        /// <summary>
        /// センサーファイルリストの最大日時の取得。
        /// </summary>
        public DateTime LastTimeStamp => Files.Last().LastTimeStamp;

        /// <summary>
        /// 連続的なセンサーデータグループのうち、最初の要素の取得。
        /// </summary>
        /// <remarks>
        /// 例)最後のセンサーファイルの最終日時から3秒後に次のセンサーファイルの初回日時がセットされている。SensorFilesInfo.SensorMillisecondsIntervalがnullであれば、センサファイルの収集間隔は3秒毎であるので、連続的なセンサーデータと判定。
        /// </remarks>
        public SensorFileGroup ConsecutiveSensorDataFirstGroup { get; private set; }

        /// <summary>
        /// 連続的なセンサーデータグループのうち、最後の要素の取得。
        /// </summary>
        public SensorFileGroup ConsecutiveSensorDataLastGroup { get; private set; }

        /// <summary>
        /// コンストラクタ。センサーファイルグループの初期化。
        /// </summary>
        /// <param name="firstitem"></param>
        public SensorFileGroup(SensorFile firstitem)
        {
            Files = new List<SensorFile> { firstitem };
        }

        /// <summary>
        /// グループ化したセンサーファイルをバインディングできるようObservableCollectionに変換。
        /// </summary>
        /// <param name="sensorFileGroups"></param>
        /// <returns></returns>
        /// <remarks>
        /// 各センサーファイルグループオブジェクトの、連続的なセンサーデータグループのうち、最初と最後の要素をセットしています。
        /// </remarks>
        public static ObservableCollection<SensorFileGroup> ToObservableSensorFileGroups(IEnumerable<SensorFileGroup> sensorFileGroups)
        {
            // The interval comes from the first file of the first group and is used for every gap;
            // an empty sequence throws here.
            var interval = sensorFileGroups.First().Files[0].ConsecutiveSensorDataInterval;

            var restGroups = sensorFileGroups;
            while (restGroups.Any())
            {
                // Takes the longest prefix in which each group starts within the interval of the
                // previous group's end; Duration makes the gap absolute, so overlaps also join.
                // With a 3 s interval, if A ends at 0:05:00 and B starts at 0:05:02, B joins A's
                // run; a group starting ten minutes after B ends opens a new run.
                var consecutiveGroups = restGroups.TakeWhile((group, index) =>
                {
                    if (index == 0)
                    {
                        return true;
                    }
                    return (group.FirstTimeStamp - restGroups.ElementAtOrDefault(index - 1).LastTimeStamp).Duration() <= interval;
                });
                // The query is lazy and is evaluated again by First, Last and the loop. Index 0
                // always passes, so each pass takes at least one group and the loop ends.
                var firstGroup = consecutiveGroups.First();
                var lastGroup = consecutiveGroups.Last();
                int count = 0;
                foreach (var group in consecutiveGroups)
                {
                    group.ConsecutiveSensorDataFirstGroup = firstGroup;
                    group.ConsecutiveSensorDataLastGroup = lastGroup;
                    count++;
                }
                // Skips the groups just tagged, so the next pass starts at the group that broke
                // the run.
                restGroups = restGroups.Skip(count);
            }
            return new ObservableCollection<SensorFileGroup>(sensorFileGroups);
        }

        /// <summary>
        /// ビデオファイル名からグループのインデックスを取得。
        /// </summary>
        /// <param name="sensorFileGroups"></param>
        /// <param name="videoFileName"></param>
        /// <returns></returns>
        public static int GetIndexByVideoFile(IEnumerable<SensorFileGroup> sensorFileGroups, string videoFileName)
        {
            return sensorFileGroups.IndexOf(group => group.IsExistVideoFile(videoFileName));
        }

        /// <summary>
        /// センサーファイル数取得。
        /// </summary>
        /// <param name="sensorFileGroups"></param>
        /// <returns></returns>
        public static int GetFileCount(IEnumerable<SensorFileGroup> sensorFileGroups)
        {
            return sensorFileGroups.Select(group => group.Files.Count).Sum();
        }

        /// <summary>
        /// センサーファイルグループに指定された動画ファイルが存在するかどうかを判定。
        /// </summary>
        /// <param name="videoFileName"></param>
        /// <returns></returns>
        public bool IsExistVideoFile(string videoFileName)
        {
            // Exact, case-sensitive comparison with each sensor file's video file name.
            return Files.Any(sensorFile => sensorFile.VideoFileInfoM.Name == videoFileName);
        }

        /// <summary>
        /// ファイルグループの範囲内に日時が収まるよう調整。
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public DateTime CheckInRange(DateTime dateTime)
        {
            // The bounds cover the whole consecutive run, not only this group; both properties are
            // null until ToObservableSensorFileGroups has run.
            var first = ConsecutiveSensorDataFirstGroup.FirstTimeStamp;
            var last = ConsecutiveSensorDataLastGroup.LastTimeStamp;
            if (dateTime < first)
            {
                dateTime = first;
            }
            else if (dateTime > last)
            {
                dateTime = last;
            }
            return dateTime;
        }

        /// <summary>
        /// 指定されたセンサーファイルがセンサーファイルグループに追加できない場合はtrueを返す。
        /// </summary>
        /// <param name="sensorFile"></param>
        /// <returns></returns>
        public bool CannotAddFile(SensorFile sensorFile)
        {
            var sensorDataInterval = sensorFile.ConsecutiveSensorDataInterval;

            // True only when the file starts at or after this group's end and the gap exceeds the
            // file's interval. With a 3 s interval and an end of 0:10:00, a start at 0:10:03 can
            // be added and 0:10:04 cannot; a file starting earlier can always be added.
            return sensorFile.FirstTimeStamp >= LastTimeStamp && sensorFile.FirstTimeStamp - LastTimeStamp > sensorDataInterval;
        }

        /// <summary>
        /// 指定されたセンサーファイルの先頭日時がと、このファイルグループの最終日時と同一の場合はtrueを返す。
        /// </summary>
        /// <param name="nextSensorFile"></param>
        /// <returns></returns>
        public bool IsSameSecData(SensorFile nextSensorFile)
        {
            return nextSensorFile.FirstTimeStamp == LastTimeStamp;
        }

        /// <summary>
        /// このセンサーファイルグループ内の動画ファイルを復号化。
        /// </summary>
        /// <param name="nextGroup">復号化できたら次のビデオを復号化しておく。nullはチェインしない</param>
        public void DecryptVideoFile(SensorFileGroup nextGroup = null)
        {
            // The field is copied once because the continuation may set it to null at any moment.
            // An unfinished prefetch of this group is awaited before decrypting.
            var decryptTask = m_DecryptTask;
            if (decryptTask is { IsCompleted: false })
            {
                decryptTask.Wait();
            }

            // Runs on the caller's thread for all files of this group, even after a prefetch.
            SensorFile.DecryptVideoFile(Files);

            // 次のビデオファイルのデクリプト
            if (nextGroup is not null)
            {
                // A prefetch starts only when none is pending for the next group and
                // SensorFile.WithNotDecryptVideoFile returns true for its files.
                if (nextGroup.m_DecryptTask is null
                    && SensorFile.WithNotDecryptVideoFile(nextGroup.Files))
                {
                    nextGroup.m_DecryptTask = Task.Run(() =>
                    {
                        // Exceptions from the prefetch are dropped; the next group's own
                        // DecryptVideoFile call decrypts its files again on the caller's thread.
                        try
                        {
                            SensorFile.DecryptVideoFile(nextGroup.Files);
                        }
                        catch (Exception)
                        {
                        }
                    });
                    nextGroup.m_DecryptTask.ContinueWith(task =>
                    {
                        nextGroup.m_DecryptTask = null;
                    });
                }
            }
        }
    }
}
