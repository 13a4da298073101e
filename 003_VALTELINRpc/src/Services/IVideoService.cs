using VALTELIN.Rpc.Models;
using ProtoBuf.Grpc;
using System.ServiceModel;
using System.Threading.Tasks;

namespace VALTELIN.Rpc.Services
{
    /// <summary>
    /// 動画サービスの仕様を定義します。
    /// </summary>
    [ServiceContract]
    public interface IVideoService
    {
        /// <summary>
        /// ログイン処理を実行します。
        /// </summary>
        ValueTask<LoginResult> LoginAsync(LoginArgument argument, CallContext context = default);

        /// <summary>
        /// 再生処理を実行します。
        /// </summary>
        ValueTask<PlayResult> PlayAsync(PlayArgument argument, CallContext context = default);
    }
}
