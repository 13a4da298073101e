namespace VALTELIN.ViewModels
{
    /// <summary>
    /// 動画の再生状態です。
    /// </summary>
    public enum VideoState
    {
        /// <summary>
        /// 動画未設定（初期状態）
        /// </summary>
        Disposed,
        Stopped,
        Paused,
        Running,
    }

    /// <summary>
    /// ファイルの切れ目で優先する方向です。
    /// </summary>
    public enum Direction
    {
        /// <summary>
        /// 次
        /// </summary>
        Next,

        /// <summary>
        /// 前
        /// </summary>
        Previous,
    }
}
