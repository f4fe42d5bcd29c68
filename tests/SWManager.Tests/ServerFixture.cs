using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ClientSettings;
using Common.Models;
using SWManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SWManager.Tests
{
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// One server stand-in for the tests that connect, on a free localhost port, with the
    /// connection settings pointed at it.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        private static SWManagerServer.Server _Server;

        public ServerFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            _Server = new SWManagerServer.Server(port, Path.Combine(Path.GetTempPath(), "SWManager.Tests.Software"), data);
            _Server.Start();
            Settings.Instance.ConnectionSettingsViewModel.Server = "http://localhost";
            Settings.Instance.ConnectionSettingsViewModel.Port = port;
        }

        /// <summary>
        /// Signs in again as the given user, the way the login view does.
        /// </summary>
        public static Task<UserLevel> SignIn(string userName, string password)
        {
            Settings.Instance.ConnectionSettingsViewModel.UserName = userName;
            Settings.Instance.ConnectionSettingsViewModel.Password = password;
            return ServerConnector.Instance.ResetConnection();
        }

        /// <summary>
        /// Pushes a hub call to every connection, as the server does after a change.
        /// </summary>
        public static void Push(string hub, string method, params object[] args)
        {
            foreach (var connection in _Server.Connections)
                connection.Push(hub, method, args);
        }

        /// <summary>
        /// Waits up to ten seconds for a push to bring the condition about.
        /// </summary>
        public static async Task WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                await Task.Delay(100);
            Assert.True(condition());
        }

        public void Dispose()
        {
            _Server.Stop();
        }
    }
}
