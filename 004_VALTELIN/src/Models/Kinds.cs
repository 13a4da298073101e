using System;

namespace VALTELIN.Models
{
    /// <summary>
    /// 動画の種類です。
    /// </summary>
    public enum VideoKind
    {
        /// <summary>
        /// 外部動画（…M.MOV）
        /// </summary>
        Outside,

        /// <summary>
        /// 内部動画（…S.MOV）
        /// </summary>
        Inside,

        /// <summary>
        /// 外部と内部を結合した動画
        /// </summary>
        Both,
    }

    /// <summary>
    /// 動画に重ねて表示する項目です。
    /// </summary>
    [Flags]
    public enum OverlayItem
    {
        None = 0,
        DateTime = 1,
        Speed = 2,
    }

    /// <summary>
    /// 動画の解像度区分です（値はフレームの幅）。
    /// </summary>
    public enum VideoFrameResolution
    {
        QuarterHd = 960,
        Hd = 1280,
        FullHd = 1920,
    }

    /// <summary>
    /// センサーファイルのフィルター利用対象です。
    /// </summary>
    [Flags]
    public enum SensorFileFilter
    {
        None = 0,

        /// <summary>
        /// 異常加速度
        /// </summary>
        Acceleration = 1,

        /// <summary>
        /// 走行状態
        /// </summary>
        Running = 2,
    }

    /// <summary>
    /// オンラインサーバーの例外の種類です。
    /// </summary>
    public enum OnLineServerExceptionKind
    {
        LicenseCodeLengthMismatch,
        InvalidAuthenticationToken,
        AuthenticationFailure,
    }

    /// <summary>
    /// レポートサーバーの例外の種類です。
    /// </summary>
    public enum ReportServerExceptionKind
    {
        NotEntry,
        AuthenticationFailure,
        ReportFailure,
    }
}
