/*
 * Checks that a ServiceCaller given only a password reports an invalid version and the resource
 * text for 解析ソフト_未インストール as its error.
 */
using System.Resources;
using VALTELIN.Rpc.Client;
using Xunit;

namespace VALTELIN.Tests
{
    public class RpcTests
    {
        [Fact]
        public void ServiceCaller_AppNotInstalled()
        {
            var caller = new ServiceCaller { LoginPassword = "password" };

            Assert.False(caller.IsValidVersion);
            var messages = new ResourceManager("VALTELIN.Rpc.Properties.Messages", typeof(ServiceCaller).Assembly);
            Assert.Equal(messages.GetString("解析ソフト_未インストール"), caller.ErrorMessage);
            // Keeps the test from passing when both sides are null, which Assert.Equal would
            // accept.
            Assert.NotEmpty(caller.ErrorMessage);
        }
    }
}
