namespace VALTELIN.Models
{
    /// <summary>
    /// ViewModelからViewへ送るアクションメッセージです。
    /// </summary>
    /// <typeparam name="T">引数の型</typeparam>
    public class ActionMessage<T>
    {
        /// <summary>
        /// 引数を取得/設定します
        /// </summary>
        public T Argument { get; set; }
    }

    /// <summary>
    /// ViewModelからViewへ送り、戻り値を受け取るファンクションメッセージです。
    /// </summary>
    /// <typeparam name="TArg">引数の型</typeparam>
    /// <typeparam name="TReturn">戻り値の型</typeparam>
    public class FunctionMessage<TArg, TReturn>
    {
        /// <summary>
        /// 引数を取得/設定します
        /// </summary>
        public TArg Argument { get; set; }

        /// <summary>
        /// 戻り値を取得/設定します（受信側が設定します）
        /// </summary>
        public TReturn Return { get; set; }
    }

    /// <summary>
    /// アクションメッセージで開閉するダイアログの識別子です。
    /// </summary>
    public enum DialogId
    {
        /// <summary>
        /// 表示中のダイアログを閉じる
        /// </summary>
        Close,

        /// <summary>
        /// 運転挙動解析レポート
        /// </summary>
        BehaviorReport,
    }
}
