using System;
using System.Threading.Tasks;
using VALTELIN.Rpc.Client;

namespace VALTELIN.Rpc.Example
{
    /// <summary>
    /// 外部制御の例: VALTELIN.Rpc.Example.exe &lt;ログインパスワード&gt; &lt;ビデオファイルパス&gt;
    /// </summary>
    class Program
    {
        static async Task<int> Main(string[] args)
        {
            var caller = new ServiceCaller { LoginPassword = args[0] };
            if (!caller.IsValidVersion)
            {
                Console.WriteLine(caller.ErrorMessage);
                return 1;
            }

            // アプリを起動(または起動中のアプリに接続)してログインし、ビデオを再生します。アプリは再生を続けます。
            await caller.PlayAsync(args[1]);
            return 0;
        }
    }
}
