/*
 * Wraps a SensorFile together with the text shown for it in a list: start time, recording length
 * and event markers. コピー有無 is a bindable flag that starts false. The strings are built once in the
 * constructor and are not refreshed if the sensor file changes.
 */
using VALTELIN.Common;
using VALTELIN.Common.Extensions;
using VALTELIN.Models;
using VALTELIN.Properties;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace VALTELIN.ViewModels
{
    /// <summary>
    /// 映像ファイルとセンサーファイルの情報のコレクションです
    /// </summary>
    public class VideoFileData : ReactivePropertyViewModelBase
    {
        public int index;

        /// <summary>
        /// 映像ファイルとセンサーファイルをまとめています
        /// </summary>
        /// <param name="sensorFile"></param>
        public VideoFileData(SensorFile sensorFile)
        {
            // The length is the gap between the file's first and last timestamps, shown below as
            // hours, minutes and seconds.
            var duration = sensorFile.LastTimeStamp - sensorFile.FirstTimeStamp;
            // An unset flag yields a full-width space instead of its marker, so the event column
            // keeps the same width for every row.
            var running = sensorFile.FilterTarget.HasFlag(SensorFileFilter.Running) ? '実' : '　';
            var g = sensorFile.FilterTarget.HasFlag(SensorFileFilter.Acceleration) ? 'Ｇ' : '　';

            this.SensorFile = sensorFile;
            // The leading full-width spaces pad the start time the same way TmyFileData pads its
            // file names.
            this.開始時刻.Value = $"　 {sensorFile.FirstTimeStamp:yyyy.MM.dd HH:mm:ss}";
            this.録画時間 = $"{duration:hh\\:mm\\:ss}";
            this.イベント = $"{running} {g}";

            this.コピー有無.AddTo(this.m_DisposableProperties);
            this.開始時刻.AddTo(this.m_DisposableProperties);
        }

        /// <summary>
        /// 録画時間
        /// </summary>
        public string 録画時間 { get; }
        /// <summary>
        /// 開始時刻
        /// </summary>
        public ReactiveProperty<string> 開始時刻 { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// コピー有無
        /// </summary>
        public ReactiveProperty<bool> コピー有無 { get; } = new ReactiveProperty<bool>();

        /// <summary>
        /// イベント
        /// </summary>
        public string イベント { get; set; }

        /// <summary>
        /// センサーファイル
        /// </summary>
        public SensorFile SensorFile { get; }
    }
}
