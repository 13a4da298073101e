/*
 * Serializable settings for reading videos: the last folder, the video folder name inside a
 * scanned folder, the playable-check timeout, the frame-back and rewind widths in milliseconds,
 * the anomaly thresholds, the speed limit and the list filter.
 */
using VALTELIN.Common.Settings;
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace VALTELIN.Settings
{
    [DataContract]
    internal class FileInput
    {
        #region  保存時のファイル / フォルダ選択ダイアログボックスで、最後に開いていたフォルダ

        [DataMember]
        [DefaultValue("")]
        public string LastFolder { get; set; }

        #endregion

        #region スキャンフォルダ内 ビデオフォルダ名

        [DataMember]
        [DefaultValue("")]
        public string VideoFolderName { get; set; }
        /// <summary>
        /// Not a DataMember, so it is never serialized; it always returns "video".
        /// </summary>
        public string DefaultVideoFolderName
        {
            get { return "video"; }
        }

        #endregion

        #region   再生可能確認タイムアウト時間

        /// <summary>
        /// A type plus a string makes the default parse as a TimeSpan, here 00:00:30, which is
        /// thirty seconds.
        /// </summary>
        [DataMember]
        [DefaultValue(typeof(TimeSpan), "00:00:30")]
        public TimeSpan CanPlayTimeout { get; set; }

        #endregion

        #region  フレーム送り 戻し幅 (MOV)

        [DataMember]
        [DefaultValue(300.0)]
        public double FrameBackMillisecondsMOV { get; set; }

        #endregion

        #region 巻戻し 後方幅

        /// <summary>
        /// Rewind widths are in milliseconds, with defaults of 400 back and 200 forward.
        /// </summary>
        [DataMember]
        [DefaultValue(400.0)]
        public double RewindBackMilliseconds { get; set; }

        #endregion

        #region 巻戻し 前方幅

        [DataMember]
        [DefaultValue(200.0)]
        public double RewindPeriodMilliseconds { get; set; }

        #endregion

        #region 異常検出加速度しきい値

        [DataMember]
        [DefaultValue(0.8)]
        public double AnomalyAccelThreshold { get; set; }

        #endregion

        #region 異常検出ジャンプ量

        [DataMember]
        [DefaultValue(5.0)]
        public double AnomalyJumpSeconds { get; set; }

        #endregion

        #region 速度表示 最高速度

        [DataMember]
        [DefaultValue(16.0)]
        public double SpeedRateLimit { get; set; }

        #endregion

        #region ビデオフォルダの一覧画面抽出パターン

        /// <summary>
        /// DataGridExtension.SetFilter writes this value and then refreshes the grid.
        /// </summary>
        [DataMember]
        [DefaultValue(0)]
        public int Filter1 { get; set; }   // 全て, 車内映像有り, 車内映像無し, の３パターン

        #endregion

    }
}
