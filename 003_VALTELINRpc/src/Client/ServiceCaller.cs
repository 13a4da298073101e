/*
 * Starts or attaches to an external analysis application, opens a gRPC channel to it on localhost
 * and sends it login and play requests through a code-first service proxy. ExeFileInfo finds the
 * installed executable and accepts it only at file version 2.5 or later; otherwise ErrorMessage
 * says why and IsValidVersion is false. ConnectAsync starts the process, reads the port and retry
 * count from a JSON preference file, replaces the channel and logs in. PlayAsync and LoginAsync
 * call ConnectAsync themselves, so callers need no separate connect step. DisconnectAsync shuts
 * the channel down and then closes the application window, asking a callback between waits whether
 * to stop.
 */
using Grpc.Core;
using VALTELIN.Rpc.Models;
using VALTELIN.Rpc.Properties;
using VALTELIN.Rpc.Security;
using VALTELIN.Rpc.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using ProtoBuf.Grpc;
using ProtoBuf.Grpc.Client;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace VALTELIN.Rpc.Client
{
    /// <summary>
    /// サービス呼び出し機能を提供するクラスです。
    /// </summary>
    public class ServiceCaller
    {
        #region フィールド

        /// <summary>
        /// The application process launched or attached to; null before StartProcess and after
        /// CloseProcess.
        /// </summary>
        private Process m_Process;

        /// <summary>
        /// Null while disconnected; ConnectAsync keeps it while it is Ready or Connecting.
        /// </summary>
        private Channel m_Channel;

        /// <summary>
        /// The configuration read by the last ConnectAsync; ExecuteWithRetry takes its retry count
        /// from here.
        /// </summary>
        private ConnectConfig m_ConnectConfig;

        /// <summary>
        /// Set only once a supported version is found, so a missing or too old install is checked
        /// again on every access.
        /// </summary>
        private FileInfo m_ExeFileInfo;

        private string m_ConfigFolderPath;

        #endregion

        #region プロパティ

        /// <summary>
        /// Used when the preference file has no ServicePortNo.
        /// </summary>
        public static readonly int DefaultServicePortNo = 10042;

        public static readonly int DefaultServiceRetryCount = 5;

        /// <summary>
        /// Created by ConnectAsync for each new channel; null before the first connect.
        /// </summary>
        public IVideoService VideoService { get; private set; }

        /// <summary>
        /// Reading this runs the install lookup in ExeFileInfo, which also updates ErrorMessage.
        /// </summary>
        public bool IsValidVersion => ExeFileInfo != null;

        public bool IsCalling { get; private set; }

        public FileInfo ExeFileInfo
        {
            get
            {
                if (m_ExeFileInfo == null)
                {
                    // インストールパス取得
                    const string filePathFormat = @"C:\Program Files{0}\Nikko Data Service\VALTELIN\VALTELIN.exe";
                    // An empty suffix gives the plain Program Files path; the " (x86)" folder is
                    // tried only when that file is missing on a 64-bit OS.
                    var filePath = string.Format(filePathFormat, string.Empty);
                    if (!File.Exists(filePath) && Environment.Is64BitOperatingSystem)
                    {
                        filePath = string.Format(filePathFormat, " (x86)");
                    }

                    // 解析ソフトファイル情報を取得
                    var fileInfo = File.Exists(filePath) ? new FileInfo(filePath) : null;
                    if (fileInfo == null)
                    {
                        ErrorMessage = Messages.解析ソフト_未インストール;
                    }
                    else
                    {
                        // バージョンチェック
                        var versionInfo = FileVersionInfo.GetVersionInfo(fileInfo.FullName);
                        // Versions from 2.5 up are accepted: 2.4 fails, while 2.5 and 3.0 pass.
                        if (versionInfo.FileMajorPart < 2 || (versionInfo.FileMajorPart == 2 && versionInfo.FileMinorPart < 5))
                        {
                            ErrorMessage = string.Format(Messages.解析ソフト_未対応バージョン, versionInfo.FileVersion);
                        }
                        else
                        {
                            m_ExeFileInfo = fileInfo;
                            // Clears any error left by an earlier failed lookup.
                            ErrorMessage = null;
                        }
                    }
                }

                return m_ExeFileInfo;
            }
        }

        private string UserPreferenceFilePath => Path.Combine(ConfigFolderPath, "UserPreference.config.json");

        private string ConfigFolderPath
        {
            get
            {
                if (m_ConfigFolderPath == null)
                {
                    // Resolved once under the machine-wide application data folder.
                    m_ConfigFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Lormetix Data Service\VALTELIN\Config");
                }
                return m_ConfigFolderPath;
            }
        }

        /// <summary>
        /// Sent in encrypted form by LoginAsync; a null password is sent as null.
        /// </summary>
        public string LoginPassword { get; set; }

        public string ErrorMessage { get; private set; }

        /// <summary>
        /// プロセスの終了待機を打ち切るかどうかを判定するコールバックです。
        /// </summary>
        public Func<bool> IsCalcellCloseProcessCallback { get; set; }

        #endregion

        #region 接続メソッド

        /// <summary>
        /// サービスに接続します。
        /// </summary>
        public async Task ConnectAsync()
        {
            // Does nothing without a supported install or while the channel is Ready or
            // Connecting; with no channel, or one that is idle, failing or shut down, it connects
            // afresh.
            if (IsValidVersion && !( m_Channel?.State == ChannelState.Ready || m_Channel?.State == ChannelState.Connecting))
            {
                try
                {
                    StartProcess();
                    // Read again on each connect, so a changed port or retry count takes effect.
                    var connectConfig = GetConnectConfig();
                    if (m_Channel != null)
                    {
                        // The idle or failed channel is shut down before it is replaced.
                        await m_Channel.ShutdownAsync();
                    }
                    m_Channel = new Channel(
                        "localhost", connectConfig.ServicePortNo,
                        ChannelCredentials.Insecure
                        );
                    VideoService = GrpcClientFactory.CreateGrpcService<IVideoService>(m_Channel);
                    // isConnect true stops LoginAsync from calling ConnectAsync again.
                    await LoginAsync(isConnect: true);
                }
                catch (Exception ex)
                {
                    // Drops the channel and process when the channel never became Ready or the
                    // login was cancelled; a failed login on a Ready channel keeps the connection.
                    if (m_Channel?.State != ChannelState.Ready || ex is OperationCanceledException)
                    {
                        await DisconnectAsync();
                    }

                    throw;
                }
            }
        }

        #endregion

        #region 切断メソッド

        /// <summary>
        /// サービスから切断します。
        /// </summary>
        public void Disconnect()
        {
            // With a wait value, DisconnectAsync reaches no await, so the bounded wait and
            // CloseProcess both finish before this returns.
            DisconnectAsync(TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// サービスから切断します。
        /// </summary>
        /// <param name="wait">最大で待機する時間です。指定した時間内に処理が終わらない場合は、処理の完了を待たずに切断方向に移ります。null の場合は、処理の完了まで待機します。</param>
        public async Task DisconnectAsync(TimeSpan? wait = null)
        {
            if (m_Channel != null)
            {
                if (!wait.HasValue)
                {
                    await m_Channel.ShutdownAsync();
                }
                else
                {
                    // Blocks for at most the given time and then goes on, even if shutdown has not
                    // completed.
                    m_Channel.ShutdownAsync().Wait(wait.Value);
                }
                // Cleared so the next ConnectAsync builds a new channel.
                m_Channel = null;
            }
            // Runs even when there was no channel, so a started process is still closed.
            CloseProcess();
        }

        #endregion

        #region メソッド

        private void StartProcess()
        {
            // プロセスを検査
            if (m_Process?.HasExited ?? false)
            {
                CloseProcess();
            }

            // すでに解析ソフトが起動中の場合
            var process = GetProcess();
            // Reuses a running instance whose window title holds both the application name and the
            // external-control marker, releasing the old handle first.
            if (process != null)
            {
                m_Process?.Close();
                m_Process = process;
                return;
            }

            m_Process = new Process();
            // Reached only from ConnectAsync after IsValidVersion succeeded, so ExeFileInfo is not
            // null here.
            m_Process.StartInfo.FileName = ExeFileInfo.FullName;
            m_Process.StartInfo.Arguments = "--ExternalControl";
            m_Process.StartInfo.UseShellExecute = false;
            m_Process.Start();
            // Waits up to 30 seconds for the new process to become idle; the result is ignored, so
            // a timeout does not stop the connect.
            m_Process.WaitForInputIdle((int)TimeSpan.FromSeconds(30).TotalMilliseconds);
        }

        private Process GetProcess()
        {
            // ProcessName has no extension, so the file name is compared without one.
            var exeFileNameWithoutExt = Path.GetFileNameWithoutExtension(ExeFileInfo.Name);
            return Process.GetProcesses().FirstOrDefault(process
                => process.ProcessName == exeFileNameWithoutExt
                && process.MainWindowTitle.Contains(Words.アプリ_名称)
                && process.MainWindowTitle.Contains(Words.アプリ_外部制御識別名)
                );
        }

        private void CloseProcess()
        {
            if (m_Process == null)
            {
                return;
            }

            // アプリが終了していなかった場合
            if (!m_Process.HasExited)
            {
                bool isCancel;
                do
                {
                    // Each round asks the main window to close and waits 4 seconds; for example, a
                    // callback returning false twice and then true allows three rounds, about 12
                    // seconds.
                    m_Process.CloseMainWindow();
                    if (m_Process.WaitForExit((int)TimeSpan.FromSeconds(4).TotalMilliseconds))
                    {
                        break;
                    }
                    // Without a callback the wait stops after the first timed-out round.
                    isCancel = IsCalcellCloseProcessCallback?.Invoke() ?? true;
                }
                while (!(m_Process.HasExited | isCancel));
            }

            // Releases the handle even when the process is still running after the wait was given
            // up.
            m_Process.Close();
            m_Process = null;
        }

        public async Task LoginAsync(bool isConnect = false)
        {
            // A login nested in PlayAsync through ConnectAsync leaves IsCalling as the outer call
            // set it.
            var isCalling = IsCalling;
            try
            {
                IsCalling = true;
                // When already connected, ConnectAsync does nothing, so this login is the only one
                // sent.
                if (!isConnect)
                {
                    await ConnectAsync();
                }

                var argument = new LoginArgument
                {
                    Password = Protect.EncryptPassword(LoginPassword),
                };
                // Retries only on RpcException, up to ServiceRetryCount more times: with 5, at
                // most 6 calls; it needs m_ConnectConfig loaded by an earlier ConnectAsync.
                var result = await ExecuteWithRetry(async () => await VideoService.LoginAsync(argument));
                // A Cancel or Failure result is turned into an exception here.
                ValidateResult(result.Result);
            }
            finally
            {
                IsCalling = isCalling;
            }
        }

        public async Task PlayAsync(string videoFilePath)
        {
            try
            {
                IsCalling = true;
                await ConnectAsync();

                var argument = new PlayArgument
                {
                    VideoFilePath = videoFilePath,
                };
                // Sent once, without the retry policy used for login.
                var result = await VideoService.PlayAsync(argument);
                ValidateResult(result.Result);
            }
            finally
            {
                // Set to false, not restored, unlike LoginAsync.
                IsCalling = false;
            }
        }

        private async Task<TResult> ExecuteWithRetry<TResult>(Func<Task<TResult>> action)
        {
            var policy = Policy.Handle<RpcException>()
                .RetryAsync(m_ConnectConfig.ServiceRetryCount);

            return await policy.ExecuteAsync(action);
        }

        /// <summary>
        /// Success returns without action; Cancel becomes OperationCanceledException, which makes
        /// ConnectAsync disconnect when it occurs during login.
        /// </summary>
        private void ValidateResult(Result result)
        {
            switch (result.Kind)
            {
                case ResultKind.Cancel:
                    throw new OperationCanceledException(Messages.処理_キャンセル);

                case ResultKind.Failure:
                    throw new Exception(result.Message);
            }
        }

        private ConnectConfig GetConnectConfig()
        {
            // 設定ファイル読み込み
            var text = File.ReadAllText(UserPreferenceFilePath, Encoding.UTF8);

            // Properties missing from the JSON keep the defaults from ConnectConfig; a missing
            // file makes ReadAllText throw, and ConnectAsync then disconnects and rethrows.
            m_ConnectConfig = JsonConvert.DeserializeObject<ConnectConfig>(text);
            return m_ConnectConfig;
        }

        #endregion

        /// <summary>
        /// 接続設定定義です。
        /// </summary>
        private class ConnectConfig
        {
            /// <summary>
            /// ポート番号を取得または設定します。
            /// </summary>
            public int ServicePortNo { get; set; } = ServiceCaller.DefaultServicePortNo;

            /// <summary>
            /// サービスのリトライ回数を取得または設定します。
            /// </summary>
            public int ServiceRetryCount { get; set; } = ServiceCaller.DefaultServiceRetryCount;
        }
    }
}
