using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClientSettings;
using Common.Models;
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
            ServerConnector.Instance.FeatureChanged += (sender, args) => features.Add(args.Feature);
            ServerConnector.Instance.Features.Clear();

            Assert.Equal(UserLevel.Admin, await ServerFixture.SignIn("admin", "admin1234"));
            await ServerFixture.WaitFor(() => ServerConnector.Instance.ConnectedUser?.UserName == "admin");
            await ServerFixture.WaitFor(() => ServerConnector.Instance.User?.Any(u => u.UserName == "verify") == true);
            Assert.True(ServerConnector.Instance.Features[Feature.SOFTWARE]);
            Assert.True(ServerConnector.Instance.Features[Feature.ORDERS]);
            Assert.Equal(2, features.Count);

            Assert.Equal(UserLevel.None, await ServerFixture.SignIn("admin", "wrong"));
            Assert.Null(ServerConnector.Instance.ConnectedUser);

            Assert.Equal(UserLevel.User, await ServerFixture.SignIn("user", "user1234"));
            await ServerFixture.WaitFor(() => ServerConnector.Instance.ConnectedUser?.UserName == "user");
            Assert.Equal(UserLevel.NeedsToBeVerified, await ServerFixture.SignIn("verify", "verify1234"));
            Assert.Null(ServerConnector.Instance.ConnectedUser);
        }

        [Fact]
        public async Task ReconnectFromTheSettingsUsesTheChangedCredentials()
        {
            await ServerFixture.SignIn("user", "user1234");
            Settings.Instance.ConnectionSettingsViewModel.UserName = "admin";
            Settings.Instance.ConnectionSettingsViewModel.Password = "admin1234";
            Settings.Instance.ConnectionSettingsViewModel.ReconnectCommand.Execute(null);
            await ServerFixture.WaitFor(() => ServerConnector.Instance.ConnectedUser?.UserName == "admin");
        }

        /// <summary>
        /// The stored credentials follow the OnEdited push, whose Software handler runs first and
        /// cannot load under Mono: here the new name is checked by signing in with it.
        /// </summary>
        [Fact]
        public async Task ProfileEditRenamesTheUser()
        {
            await ServerFixture.SignIn("user", "user1234");
            await ServerFixture.WaitFor(() => ServerConnector.Instance.ConnectedUser?.UserName == "user");
            var user = (User)ServerConnector.Instance.ConnectedUser.Clone();
            user.UserName = "renamed";

            Assert.Equal("renamed", (await ServerConnector.Instance.EditUser(user)).UserName);
            Assert.Equal(UserLevel.User, await ServerFixture.SignIn("renamed", "user1234"));
            Assert.Equal(UserLevel.None, await ServerFixture.SignIn("user", "user1234"));
            await ServerFixture.SignIn("renamed", "user1234");
            user.UserName = "user";
            await ServerConnector.Instance.EditUser(user);
        }
    }
}
