/*
 * Implements the RPC video service. Each call runs a window command on the UI thread through
 * Execute: login with a password decrypted using the GUID of the assembly that defines
 * LoginArgument, and playback by opening the given video path.
 */
using VALTELIN.Rpc.Models;
using VALTELIN.Settings;
using static VALTELIN.ViewModels.CustomCommands;
using ProtoBuf.Grpc;
using System;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace VALTELIN.Rpc.Services
{
    public class VideoService : ServiceBase, IVideoService
    {
        public async ValueTask<LoginResult> LoginAsync(LoginArgument argument,
            CallContext context = default)
        {
            var assemblyGuid = UserPreference.GetAssemblyGuid(Assembly.GetAssembly(typeof(LoginArgument)));
            // Decryption runs before Execute, so a failure here surfaces as an exception and not
            // as a Failure result.
            var password = Common.Security.Protect.DecryptPassword(argument.Password, assemblyGuid.ToByteArray());
            return await this.Execute<LoginResult>(() =>
            {
                var mainWindoe = Application.Current.MainWindow;
                LogIn.Execute(password, mainWindoe);
            });
        }

        public async ValueTask<PlayResult> PlayAsync(PlayArgument argument,
            CallContext context = default)
        {
            return await this.Execute<PlayResult>(() =>
            {
                var mainWindow = Application.Current.MainWindow;
                ApplicationCommands.Open.Execute(argument.VideoFilePath, mainWindow);
            });
        }
    }
}
