// Stand-in for the SWManager server (not in this project): the users, articles, orders and the
// software list in memory, and the commonHub, userHub and adminHub calls that ServerConnector
// makes, each pushing its changes to the connected clients.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Security;
using SharpCompress.Archives;

namespace SWManagerServer
{
    public class Hubs
    {
        private const string CommonHub = "commonHub";
        private const string UserHub = "userHub";
        private const string AdminHub = "adminHub";

        private readonly Server _Server;
        private readonly string _SoftwareUrl;
        private readonly string _SoftwareDirectory;
        private readonly Data _Data;
        private readonly List<Order> _Orders = new List<Order>();
        private readonly Dictionary<string, int> _Sessions = new Dictionary<string, int>();
        private List<SoftwareEntry> _Software;

        /// <summary>
        /// The data file: the first users (passwords as SHA-1 hex), articles and feature flags.
        /// </summary>
        private class Data
        {
            public Dictionary<Feature, bool> Features { get; set; } = new Dictionary<Feature, bool>();
            public List<User> Users { get; set; } = new List<User>();
            public List<Article> Articles { get; set; } = new List<Article>();
        }

        private class SoftwareEntry
        {
            public string Name { get; set; }
            public string Version { get; set; }
            public string Source { get; set; }
            public long CompressedSize { get; set; }
            public long UnCompressedSize { get; set; }
        }

        public Hubs(Server server, string softwareUrl, string softwareDirectory, string dataFile)
        {
            _Server = server;
            _SoftwareUrl = softwareUrl;
            _SoftwareDirectory = softwareDirectory;
            _Data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(dataFile));
            ScanSoftware();
        }

        /// <summary>
        /// The user whose name and password match; the password may also be the stored hash.
        /// </summary>
        public User Login(string userName, string password)
        {
            lock (this)
            {
                return _Data.Users.FirstOrDefault(u => u.UserName == userName && password != null &&
                                                       (u.Password == Sha1.GetSha1Hash(password) || u.Password == password));
            }
        }

        public void AddSession(string session, int userId)
        {
            lock (this)
            {
                _Sessions[session] = userId;
            }
        }

        public int? SessionUser(string session)
        {
            lock (this)
            {
                int userId;
                return session != null && _Sessions.TryGetValue(session, out userId) ? userId : (int?)null;
            }
        }

        public object Invoke(Connection caller, string hub, string method, JArray args)
        {
            lock (this)
            {
                var user = UserOf(caller);
                var level = user?.UserLevel ?? UserLevel.None;
                var needed = hub == AdminHub ? UserLevel.Admin : UserLevel.User;
                if (hub != CommonHub && level < needed)
                    throw new InvalidOperationException(hub + "." + method + " needs the level " + needed + ".");
                WriteLine((user?.UserName ?? "-") + ": " + hub + "." + method);

                switch (hub + "." + method)
                {
                    case CommonHub + ".Sync":
                        foreach (var feature in _Data.Features)
                            caller.Push(CommonHub, "SetFeature", feature.Key, feature.Value);
                        return null;
                    case CommonHub + ".Register":
                        return Register((string)args[0], (string)args[1], (string)args[2], (string)args[3]);
                    case UserHub + ".Sync":
                        caller.Push(UserHub, "Connected", user);
                        caller.Push(UserHub, "SyncSoftware", _Software);
                        caller.Push(UserHub, "SyncArticle", _Data.Articles);
                        var order = _Orders.FirstOrDefault(o => o.UserName == user.UserName);
                        if (order != null)
                            caller.Push(UserHub, "SyncOrder", order);
                        return null;
                    case UserHub + ".EditUser":
                        return EditProfile(user, args[0].ToObject<User>());
                    case UserHub + ".AddOrder":
                        return AddOrder(user, args[0].ToObject<Order>());
                    case AdminHub + ".Sync":
                        caller.Push(AdminHub, "SyncUser", _Data.Users);
                        caller.Push(AdminHub, "SyncOrder", _Orders);
                        return null;
                    case AdminHub + ".AddUser":
                    case AdminHub + ".EditUser":
                        return SaveUser(args[0].ToObject<User>());
                    case AdminHub + ".DeleteUser":
                        var deleted = _Data.Users.RemoveAll(u => u.Id == args[0].ToObject<User>().Id) > 0;
                        ToAdmins("SyncUser", _Data.Users);
                        return deleted;
                    case AdminHub + ".AddArticle":
                    case AdminHub + ".EditArticle":
                        return SaveArticle(args[0].ToObject<Article>());
                    case AdminHub + ".DeleteArticle":
                        var removed = _Data.Articles.RemoveAll(a => a.Id == args[0].ToObject<Article>().Id) > 0;
                        ToUsers("SyncArticle", _Data.Articles);
                        return removed;
                    case AdminHub + ".EditOrder":
                        return EditOrder(args[0].ToObject<Order>());
                    case AdminHub + ".ClearOrders":
                        foreach (var cleared in _Orders)
                            ToUser(cleared.UserName, "SyncOrder", new Order { UserName = cleared.UserName });
                        _Orders.Clear();
                        ToAdmins("SyncOrder", _Orders);
                        return null;
                    case AdminHub + ".ReloadSoftware":
                        ScanSoftware();
                        ToUsers("SyncSoftware", _Software);
                        return null;
                    default:
                        throw new InvalidOperationException(hub + "." + method + " is unknown.");
                }
            }
        }

        private RegisterResult Register(string userName, string password, string name, string lastName)
        {
            if (_Data.Users.Any(u => u.UserName == userName))
                return RegisterResult.UserNameExists;
            _Data.Users.Add(new User
            {
                Id = NextId(_Data.Users.Select(u => u.Id)),
                UserName = userName,
                Password = Sha1.GetSha1Hash(password),
                UserLevel = UserLevel.NeedsToBeVerified,
                Name = name,
                LastName = lastName
            });
            ToAdmins("SyncUser", _Data.Users);
            return RegisterResult.Successful;
        }

        /// <summary>
        /// The caller's own name and names; a name that another user has is refused.
        /// </summary>
        private User EditProfile(User user, User edit)
        {
            if (_Data.Users.Any(u => u.UserName == edit.UserName && u.Id != user.Id))
                return null;
            var old = (User)user.Clone();
            user.UserName = edit.UserName;
            user.Name = edit.Name;
            user.LastName = edit.LastName;
            foreach (var order in _Orders.Where(o => o.UserName == old.UserName))
                order.UserName = user.UserName;
            ToUser(user.UserName, "OnEdited", old, user);
            ToAdmins("SyncUser", _Data.Users);
            return user;
        }

        private Order AddOrder(User user, Order order)
        {
            var stored = _Orders.FirstOrDefault(o => o.UserName == user.UserName);
            if (stored == null)
            {
                stored = new Order { Id = NextId(_Orders.Select(o => o.Id)), UserName = user.UserName };
                _Orders.Add(stored);
            }
            stored.Articles = order.Articles ?? new List<Article>();
            ToAdmins("SyncOrder", _Orders);
            return stored;
        }

        /// <summary>
        /// Adds a user without an Id, else replaces the stored one; an empty password keeps the old.
        /// </summary>
        private User SaveUser(User user)
        {
            var stored = _Data.Users.FirstOrDefault(u => u.Id == user.Id && user.Id != 0);
            if (stored == null)
            {
                user.Id = NextId(_Data.Users.Select(u => u.Id));
                _Data.Users.Add(user);
            }
            else
            {
                if (string.IsNullOrEmpty(user.Password))
                    user.Password = stored.Password;
                _Data.Users[_Data.Users.IndexOf(stored)] = user;
            }
            ToAdmins("SyncUser", _Data.Users);
            return user;
        }

        private Article SaveArticle(Article article)
        {
            var stored = _Data.Articles.FirstOrDefault(a => a.Id == article.Id && article.Id != 0);
            if (stored == null)
            {
                article.Id = NextId(_Data.Articles.Select(a => a.Id));
                _Data.Articles.Add(article);
            }
            else
                _Data.Articles[_Data.Articles.IndexOf(stored)] = article;
            ToUsers("SyncArticle", _Data.Articles);
            return article;
        }

        private Order EditOrder(Order order)
        {
            var stored = _Orders.First(o => o.Id == order.Id);
            var old = JObject.FromObject(stored);
            stored.IsPayed = order.IsPayed;
            ToAdmins("SyncOrder", _Orders);
            ToUser(stored.UserName, "OnOrderEdited", old, stored);
            return stored;
        }

        /// <summary>
        /// One entry per folder that holds a .7z or .zip archive.
        /// </summary>
        private void ScanSoftware()
        {
            _Software = new List<SoftwareEntry>();
            if (!Directory.Exists(_SoftwareDirectory))
                return;
            foreach (var folder in Directory.GetDirectories(_SoftwareDirectory).OrderBy(f => f))
            {
                var name = Path.GetFileName(folder);
                var archive = Directory.GetFiles(folder).FirstOrDefault(f => f.EndsWith(".7z") || f.EndsWith(".zip"));
                if (name == "image" || name == "description" || archive == null)
                    continue;
                var version = Path.Combine(folder, "version.txt");
                using (var entries = ArchiveFactory.Open(archive))
                {
                    _Software.Add(new SoftwareEntry
                    {
                        Name = name,
                        Version = File.Exists(version) ? File.ReadAllText(version).Trim() : "1.0",
                        Source = _SoftwareUrl + name + "/" + Path.GetFileName(archive),
                        CompressedSize = new FileInfo(archive).Length,
                        UnCompressedSize = entries.TotalUncompressSize
                    });
                }
            }
        }

        private static int NextId(IEnumerable<int> ids)
        {
            return ids.DefaultIfEmpty().Max() + 1;
        }

        private User UserOf(Connection connection)
        {
            return _Data.Users.FirstOrDefault(u => u.Id == connection.UserId);
        }

        private void WriteLine(string line)
        {
            Console.WriteLine(line);
            ToAdmins("ConsoleWriteLine", line);
        }

        private IEnumerable<Connection> WithLevel(UserLevel level)
        {
            return _Server.Connections.Where(c => (UserOf(c)?.UserLevel ?? UserLevel.None) >= level);
        }

        private void ToAdmins(string method, params object[] args)
        {
            foreach (var connection in WithLevel(UserLevel.Admin))
                connection.Push(AdminHub, method, args);
        }

        private void ToUsers(string method, params object[] args)
        {
            foreach (var connection in WithLevel(UserLevel.User))
                connection.Push(UserHub, method, args);
        }

        private void ToUser(string userName, string method, params object[] args)
        {
            foreach (var connection in _Server.Connections.Where(c => UserOf(c)?.UserName == userName))
                connection.Push(UserHub, method, args);
        }
    }
}
