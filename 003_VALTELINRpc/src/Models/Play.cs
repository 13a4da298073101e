/*
 * Protobuf contracts for the play call: the argument carries the video file path in field 1, and
 * the result wraps a Result that the caller checks.
 */
using ProtoBuf;

namespace VALTELIN.Rpc.Models
{
    /// <summary>
    /// 再生引数データコントラクトです。
    /// </summary>
    [ProtoContract]
    public class PlayArgument
    {
        [ProtoMember(1)]
        public string VideoFilePath { get; set; }
    }

    /// <summary>
    /// 再生結果データコントラクトです。
    /// </summary>
    [ProtoContract]
    public class PlayResult : IWithResult
    {
        [ProtoMember(1)]
        public Result Result { get; set; }
    }
}
