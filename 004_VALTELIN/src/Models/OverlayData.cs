using System;

namespace VALTELIN.Models
{
    /// <summary>
    /// 動画に重ねて表示するデータです。
    /// </summary>
    public class OverlayData
    {
        /// <summary>
        /// 日時。
        /// </summary>
        public DateTime DateTime { get; set; }

        /// <summary>
        /// 速度(km/h)。表示しない場合はnull。
        /// </summary>
        public double? Speed { get; set; }
    }
}
