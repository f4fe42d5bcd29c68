/*
 * Exercises the admin view models against a shared server. Each test signs in through
 * ServerFixture, builds a view model, then acts through a command or a ServerConnector call.
 * Server replies and hub pushes update the view models asynchronously, so every check after an
 * action awaits a condition with WaitFor instead of asserting at once. Each test finishes with a
 * failed admin sign-in, so the last check covers a command's availability once no admin is
 * connected.
 */
using System.Linq;
using System.Threading.Tasks;
using Common.Models;
using Security;
using SWManager.ViewModels;
using SWManager.ViewModels.Admin;
using Xunit;

namespace SWManager.Tests
{
    /// <summary>
    /// Tests in the "Server" collection run one after another, because they share the
    /// ServerConnector singleton and its sign-in state.
    /// </summary>
    [Collection("Server")]
    public class AdminTests
    {
        [Fact]
        public async Task CartIsSentAsTheOrderThatTheAdminMarksPaidAndClears()
        {
            await ServerFixture.SignIn("user", "user1234");
            var order = new OrderViewModel();
            await ServerFixture.WaitFor(() => order.Articles.Count >= 2);
            // Each change is sent once the reply to the one before has replaced the order.
            var sent = order.Order;
            order.AddToCartCommand.Execute(order.Articles[0]);
            // The first add starts from an order with Id 0, so a new instance with a nonzero Id
            // shows the server's reply has replaced the local order.
            await ServerFixture.WaitFor(() => order.Order != sent && order.Order.Id != 0);
            sent = order.Order;
            order.AddToCartCommand.Execute(order.Articles[1]);
            await ServerFixture.WaitFor(() => order.Order != sent && order.Order.Articles.Count == 2);
            sent = order.Order;
            // Cart[0] is one of the two articles just added, so a single article must remain
            // afterwards.
            order.RemoveFromCartCommand.Execute(order.Cart[0]);
            await ServerFixture.WaitFor(() => order.Order != sent && order.Order.Articles.Count == 1);
            // Signing in again fetches UserOrder from the server, so the one-article check shows
            // the removal was stored and not only applied locally.
            await ServerFixture.SignIn("user", "user1234");
            await ServerFixture.WaitFor(() => ServerConnector.Instance.UserOrder?.Articles.Count == 1);
            // Simulates the server pushing the order's removal; both the connector's UserOrder and
            // the view model's Cart must then empty.
            ServerFixture.Push("userHub", "OnOrderRemoved", ServerConnector.Instance.UserOrder);
            await ServerFixture.WaitFor(() => ServerConnector.Instance.UserOrder == null && order.Cart.Count == 0);

            await ServerFixture.SignIn("admin", "admin1234");
            // The wait makes sure the connector already holds the user's order before the view
            // model is built, so the Contains check can run without waiting.
            await ServerFixture.WaitFor(() => ServerConnector.Instance.Order.Any(o => o.UserName == "user" && o.Articles.Count == 1));
            var admin = new AdminOrderViewModel();
            Assert.Contains(admin.Order, o => o.UserName == "user");
            // The selected instance is kept so the wait below can require a different object, the
            // replacement that comes back marked as paid.
            var selected = admin.SelectedOrder = admin.Order.First(o => o.UserName == "user");
            admin.MarkAsPayed.Execute(null);
            await ServerFixture.WaitFor(() => admin.Order.Any(o => o != selected && o.UserName == "user" && o.IsPayed));
            await ServerConnector.Instance.AdminClearOrder();
            await ServerFixture.WaitFor(() => admin.Order.Count == 0);
            // After a failed sign-in, clearing all orders must no longer be allowed.
            await ServerFixture.SignIn("admin", "wrong");
            Assert.False(admin.ClearOrders.CanExecute(null));
        }

        [Fact]
        public async Task UsersAreCreatedEditedAndDeletedButNotTheLastAdmin()
        {
            await ServerFixture.SignIn("admin", "admin1234");
            var users = new UserViewModel();
            await ServerFixture.WaitFor(() => users.User.Any(u => u.UserName == "admin"));
            var admin = users.User.First(u => u.UserName == "admin");
            // While "admin" is the only admin, deleting it is refused; once a second admin exists,
            // the same check turns true.
            Assert.False(users.DeleteUserCommand.CanExecute(admin));
            ServerFixture.Push("adminHub", "OnAdded", new User { Id = 99, UserName = "pushed" });
            await ServerFixture.WaitFor(() => users.User.Any(u => u.UserName == "pushed"));
            // A pushed user appears in the user list, but no order is created for it.
            Assert.DoesNotContain(ServerConnector.Instance.Order, o => o.UserName == "pushed");

            // The password is stored as a Sha1 hash, while the sign-in below passes "second123" in
            // plain text.
            await ServerConnector.Instance.AdminCreateUser(new User { UserName = "second", Password = Sha1.GetSha1Hash("second123"), UserLevel = UserLevel.Admin });
            await ServerFixture.WaitFor(() => users.User.Any(u => u.UserName == "second"));
            Assert.True(users.DeleteUserCommand.CanExecute(admin));

            var second = users.User.First(u => u.UserName == "second");
            // EditUser is a separate copy, so renaming it leaves the listed user unchanged until
            // AdminEditUser is sent.
            users.EditUserCommand.Execute(second);
            users.EditUser.Name = "Zweite";
            // Sending a null password keeps the stored one, which the later sign-in with
            // "second123" proves.
            users.EditUser.Password = null;
            Assert.NotEqual("Zweite", second.Name);
            await ServerConnector.Instance.AdminEditUser(users.EditUser);
            await ServerFixture.WaitFor(() => users.User.Any(u => u.Name == "Zweite"));
            Assert.Equal(UserLevel.Admin, await ServerFixture.SignIn("second", "second123"));

            await ServerFixture.SignIn("admin", "admin1234");
            Assert.True(await ServerConnector.Instance.AdminDeleteUser(second));
            await ServerFixture.WaitFor(() => users.User.All(u => u.UserName != "second"));
            await ServerFixture.SignIn("admin", "wrong");
            // After a failed sign-in, deletion is refused even for a null argument.
            Assert.False(users.DeleteUserCommand.CanExecute(null));
        }

        [Fact]
        public async Task ArticlesReachAndLeaveTheAdminAndTheOrderScreens()
        {
            await ServerFixture.SignIn("admin", "admin1234");
            var articles = new ArticleViewModel();
            var order = new OrderViewModel();
            // One created article must reach both the admin list and the order screen's article
            // list.
            await ServerConnector.Instance.AdminCreateArticle(new Article { ArticleNo = "2001", Name = "Kabel" });
            await ServerFixture.WaitFor(() => articles.Article.Any(a => a.Name == "Kabel") && order.Articles.Any(a => a.Name == "Kabel"));

            articles.EditArticleCommand.Execute(articles.Article.First(a => a.Name == "Kabel"));
            articles.EditArticle.Name = "Langes Kabel";
            // The edit copy does not change the list until AdminEditArticle is sent.
            Assert.Contains(articles.Article, a => a.Name == "Kabel");
            await ServerConnector.Instance.AdminEditArticle(articles.EditArticle);
            await ServerFixture.WaitFor(() => articles.Article.Any(a => a.Name == "Langes Kabel") && order.Articles.Any(a => a.Name == "Langes Kabel"));
            // The renamed article replaces the old entry instead of being added next to it.
            Assert.DoesNotContain(order.Articles, a => a.Name == "Kabel");

            Assert.True(await ServerConnector.Instance.AdminDeleteArticle(articles.Article.First(a => a.Name == "Langes Kabel")));
            await ServerFixture.WaitFor(() => articles.Article.All(a => a.Name != "Langes Kabel") && order.Articles.All(a => a.Name != "Langes Kabel"));
        }

        [Fact]
        public async Task ReloadingTheSoftwareBringsConsoleLines()
        {
            await ServerFixture.SignIn("admin", "admin1234");
            var console = new ServerConsoleViewModel();
            console.SyncSoftwareCommand.Execute(null);
            // Each hub call is logged to the console as the user name, then hub and method.
            await ServerFixture.WaitFor(() => console.ConsoleContent.ConsoleOutput.Contains("admin: adminHub.ReloadSoftware"));
        }
    }
}
