using System.Linq;
using ClientSettings;
using Common.Models;
using Xunit;

namespace SWManager.Tests
{
    public class ConnectorTests : IClassFixture<ServerFixture>
    {
        [Fact]
        public void SignInGivesTheLevelAndTheUser()
        {
            Assert.Equal(UserLevel.Admin, ServerFixture.SignIn("admin", "admin1234"));
            ServerFixture.WaitFor(() => ServerConnector.Instance.ConnectedUser?.UserName == "admin");
            ServerFixture.WaitFor(() => ServerConnector.Instance.User?.Count == 3);

            Assert.Equal(UserLevel.None, ServerFixture.SignIn("admin", "wrong"));
            Assert.Null(ServerConnector.Instance.ConnectedUser);

            Assert.Equal(UserLevel.NeedsToBeVerified, ServerFixture.SignIn("verify", "verify1234"));
            Assert.Equal(UserLevel.User, ServerFixture.SignIn("user", "user1234"));
            ServerFixture.WaitFor(() => ServerConnector.Instance.ConnectedUser?.UserName == "user");
        }
    }
}
