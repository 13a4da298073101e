using System;

namespace VALTELIN.Models
{
    /// <summary>
    /// センサーヘッダー情報を格納するクラス。
    /// </summary>
    public class SensorHeader
    {
        /// <summary>
        /// 日時。
        /// </summary>
        public DateTime BeginTime { get; set; }

        /// <summary>
        /// GPIO端子。
        /// </summary>
        public byte GpioFlags { get; set; }

        /// <summary>
        /// 車速パルス。
        /// </summary>
        public byte SpeedPulse { get; set; }
    }
}
