/*
 * Hosts the code-first VideoService on localhost at the configured port. Start builds and starts
 * the server, and StopAsync shuts it down and clears it.
 */
using Grpc.Core;
using VALTELIN.Settings;
using ProtoBuf.Grpc.Server;
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace VALTELIN.Rpc.Services
{
    public class ServiceManager
    {
        private Server m_Server = null;

        public void Start()
        {
            try
            {
                this.m_Server = new Server
                {
                    Ports =
                    {
                        new ServerPort("localhost", AppSettings.UserPreference.ServicePortNo, ServerCredentials.Insecure)
                    }
                };
                // CurrentDispatcher belongs to the calling thread, so Start must run on the UI
                // thread for the service's actions to reach the windows.
                this.m_Server.Services.AddCodeFirst(new VideoService() { Dispatcher = Dispatcher.CurrentDispatcher });
                this.m_Server.Start();
            }
            catch (Exception)
            {
                // On failure the partly built server is killed and dropped before the exception is
                // rethrown.
                this.m_Server?.KillAsync();
                this.m_Server = null;
                throw;
            }
        }

        public async Task StopAsync()
        {
            if (this.m_Server == null)
            {
                return;
            }
            await this.m_Server.ShutdownAsync();
            this.m_Server = null;
        }
    }
}
