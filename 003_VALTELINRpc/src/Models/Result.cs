using ProtoBuf;

namespace VALTELIN.Rpc.Models
{
    /// <summary>
    /// 結果表現クラスです。
    /// </summary>
    [ProtoContract]
    public class Result
    {
        /// <summary>
        /// 結果種別を取得または設定します。
        /// </summary>
        [ProtoMember(1)]
        public ResultKind Kind { get; set; }

        /// <summary>
        /// メッセージを取得または設定します。
        /// </summary>
        [ProtoMember(2)]
        public string Message { get; set; }
    }

    /// <summary>
    /// 結果を含みます。
    /// </summary>
    public interface IWithResult
    {
        /// <summary>
        /// 処理結果を取得または設定します。
        /// </summary>
        Result Result { get; set; }
    }

    /// <summary>
    /// 結果種別定義です。
    /// </summary>
    public enum ResultKind
    {
        /// <summary>
        /// 成功を示します。
        /// </summary>
        Success = 0,

        /// <summary>
        /// ユーザーによるキャンセルを示します。
        /// </summary>
        Cancel = 1,

        /// <summary>
        /// 失敗を示します。
        /// </summary>
        Failure = 2,
    }
}
