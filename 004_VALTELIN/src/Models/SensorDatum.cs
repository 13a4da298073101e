using System;
using System.Linq;

namespace VALTELIN.Models
{
    /// <summary>
    /// センサーデータ1件（1記録）を格納するクラス。
    /// </summary>
    public class SensorDatum
    {
        /// <summary>
        /// 記録時刻。
        /// </summary>
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// 速度(km/h)。
        /// </summary>
        public double Speed { get; set; }

        /// <summary>
        /// 加速度 前後(G)。
        /// </summary>
        public double AccelerationFrontRear { get; set; }

        /// <summary>
        /// 加速度 左右(G)。
        /// </summary>
        public double AccelerationLeftRight { get; set; }

        /// <summary>
        /// 加速度 上下(G)。
        /// </summary>
        public double AccelerationUpDown { get; set; }

        /// <summary>
        /// 3軸のうち最も大きい加速度の絶対値(G)。
        /// </summary>
        public double AccelPeak
        {
            get { return new[] { AccelerationFrontRear, AccelerationLeftRight, AccelerationUpDown }.Max(accel => Math.Abs(accel)); }
        }

        /// <summary>
        /// 走行状態。
        /// </summary>
        public bool IsRunning { get; set; }

        /// <summary>
        /// 右ウインカー。
        /// </summary>
        public bool IsWinkerR { get; set; }

        /// <summary>
        /// 左ウインカー。
        /// </summary>
        public bool IsWinkerL { get; set; }

        /// <summary>
        /// ブレーキ。
        /// </summary>
        public bool IsBraked { get; set; }

        /// <summary>
        /// 緯度（0は測位なし）。
        /// </summary>
        public float m_Latitude;

        /// <summary>
        /// 経度（0は測位なし）。
        /// </summary>
        public float m_Longitude;

        /// <summary>
        /// 記録の生データ。
        /// </summary>
        public ushort[] m_ReadData;

        /// <summary>
        /// ヘッダの生データ。
        /// </summary>
        public ushort[] m_ReadDataHead;

        /// <summary>
        /// ノイズフィルター入力（1は直前の走行状態を引き継ぐ）。
        /// </summary>
        public int m_iIsRunning;
    }
}
