/*
 * Protobuf contracts for the login call: the argument carries the encrypted password in field 1,
 * and the result wraps a Result that the caller checks.
 */
using ProtoBuf;

namespace VALTELIN.Rpc.Models
{
    /// <summary>
    /// ログイン引数データコントラクトです。
    /// </summary>
    [ProtoContract]
    public class LoginArgument
    {
        [ProtoMember(1)]
        public string Password { get; set; }
    }

    /// <summary>
    /// ログイン結果データコントラクトです。
    /// </summary>
    [ProtoContract]
    public class LoginResult : IWithResult
    {
        [ProtoMember(1)]
        public Result Result { get; set; }
    }
}
