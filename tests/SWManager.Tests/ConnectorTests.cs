/*
 * Checks ServerConnector sign-in, reconnect and profile edits against the shared server. The tests
 * watch the connector's events and state (FeatureChanged, OnStartUpProgressChanged, ConnectedUser)
 * and the stored connection settings. Each test signs in again as "user" or reverts its rename
 * before it returns, so the shared connector and accounts stay as the next test expects.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ClientSettings;
using Common.Models;
using Microsoft.AspNet.SignalR.Client;
using Security;
using Xunit;

namespace SWManager.Tests
{
    [Collection("Server")]
    public class ConnectorTests
    {
        [Fact]
        public async Task SignInGivesTheLevelTheUserAndTheFeatures()
        {
            var features = new List<Feature>();
            // Features is cleared after the handler is attached, so the admin sign-in must send
            // every feature again; the count of two shows one event per feature.
            ServerConnector.Instance.FeatureChanged += (sender, args) => features.Add(args.Feature);
            ServerConnector.Instance.Features.Clear();

            Assert.Equal(UserLevel.Admin, await ServerFixture.SignIn("admin", "admin1234"));
            await ServerFixture.WaitFor(() => ServerConnector.Instance.ConnectedUser?.UserName == "admin");
            // An admin gets the full user list, including the account that still needs
            // verification.
            await ServerFixture.WaitFor(() => ServerConnector.Instance.User?.Any(u => u.UserName == "verify") == true);
            Assert.True(ServerConnector.Instance.Features[Feature.SOFTWARE]);
            Assert.True(ServerConnector.Instance.Features[Feature.ORDERS]);
            Assert.Equal(2, features.Count);

            // A wrong password gives UserLevel.None and clears ConnectedUser.
            Assert.Equal(UserLevel.None, await ServerFixture.SignIn("admin", "wrong"));
            Assert.Null(ServerConnector.Instance.ConnectedUser);

            Assert.Equal(UserLevel.User, await ServerFixture.SignIn("user", "user1234"));
            await ServerFixture.WaitFor(() => ServerConnector.Instance.ConnectedUser?.UserName == "user");
            // An account that needs verification gets its level back but stays unconnected.
            Assert.Equal(UserLevel.NeedsToBeVerified, await ServerFixture.SignIn("verify", "verify1234"));
            Assert.Null(ServerConnector.Instance.ConnectedUser);
        }

        [Fact]
        public async Task ReconnectFromTheSettingsUsesTheChangedCredentials()
        {
            await ServerFixture.SignIn("user", "user1234");
            Settings.Instance.ConnectionSettingsViewModel.UserName = "admin";
            Settings.Instance.ConnectionSettingsViewModel.Password = "admin1234";
            // Reconnect reads the credentials just typed into the settings, so the connected user
            // turns from "user" to "admin".
            Settings.Instance.ConnectionSettingsViewModel.ReconnectCommand.Execute(null);
            await ServerFixture.WaitFor(() => ServerConnector.Instance.ConnectedUser?.UserName == "admin");

            // A level with no hub leaves the state disconnected, so the 5 s reconnect keeps trying.
            await ServerConnector.Instance.AdminCreateUser(new User { UserName = "almost", Password = Sha1.GetSha1Hash("almost123"), UserLevel = UserLevel.AlmostUser });
            Assert.Equal(UserLevel.AlmostUser, await ServerFixture.SignIn("almost", "almost123"));
            var tries = 0;
            // Each "Initialisieren..." progress report counts as one start-up attempt.
            ProgressChangedEventHandler counter = (sender, args) => tries += (string)args.UserState == "Initialisieren..." ? 1 : 0;
            ServerConnector.Instance.OnStartUpProgressChanged += counter;
            await ServerFixture.WaitFor(() => tries > 0);
            await ServerFixture.WaitFor(() => ServerConnector.Instance.ConnectionState == ConnectionState.Disconnected);
            // The handler is removed because the connector outlives this test.
            ServerConnector.Instance.OnStartUpProgressChanged -= counter;
            await ServerFixture.SignIn("user", "user1234");
        }

        /// <summary>
        /// The stored credentials follow the OnEdited push, so the next reset signs in with the new name.
        /// </summary>
        [Fact]
        public async Task ProfileEditRenamesTheUser()
        {
            await ServerFixture.SignIn("user", "user1234");
            await ServerFixture.WaitFor(() => ServerConnector.Instance.ConnectedUser?.UserName == "user");
            // The clone keeps ConnectedUser unchanged until the server pushes the edit back.
            var user = (User)ServerConnector.Instance.ConnectedUser.Clone();
            user.UserName = "renamed";

            Assert.Equal("renamed", (await ServerConnector.Instance.EditUser(user)).UserName);
            await ServerFixture.WaitFor(() => ServerConnector.Instance.ConnectedUser?.UserName == "renamed");
            Assert.Equal("renamed", Settings.Instance.ConnectionSettingsViewModel.UserName);
            // ResetConnection signs in again with the stored, renamed credentials and gets the
            // user level.
            Assert.Equal(UserLevel.User, await ServerConnector.Instance.ResetConnection());
            Assert.Equal(UserLevel.None, await ServerFixture.SignIn("user", "user1234"));
            await ServerFixture.SignIn("renamed", "user1234");
            // Reverts the rename so the other tests can still sign in as "user".
            user.UserName = "user";
            await ServerConnector.Instance.EditUser(user);
            await ServerFixture.WaitFor(() => ServerConnector.Instance.ConnectedUser?.UserName == "user");
        }
    }
}
