/*
 * Keeps one process-wide client connection to a SignalR server. It logs in over HTTP, keeps local
 * copies of the software, article, user and order lists filled from hub callbacks, and re-raises
 * server pushes as .NET events. Init posts the stored credentials to the login path and reads the
 * reply as a UserLevel. It then opens one HubConnection with the common hub proxy, adds the user
 * hub from User level and the admin hub from Admin level, and registers all callbacks before the
 * connection starts. Each callback raises its event through Helper.RunOnUiThread at
 * ApplicationIdle priority and then updates its cached collection under that collection's own
 * lock. A constructor-started periodic task and the settings' reconnect event both rebuild the
 * connection through ResetConnection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Common.Models;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Owin.Security.Cookies;

using ClientSettings;
using Helper;
using Common;

namespace SWManager
{
	/// <summary>
	/// Only reachable through Instance, since the constructor is private.
	/// </summary>
	public class ServerConnector
	{
		/// <summary>
		/// Created on the first access to Instance; later accesses return the same object.
		/// </summary>
		private static ServerConnector _Instance;

		/// <summary>
		/// These proxies exist only for the login level reached in Init. OnLoginChanged(null) and
		/// ResetConnection set the user and admin proxies back to null, and every public method
		/// that calls through them needs the proxy to be set.
		/// </summary>
		private IHubProxy _AdminHubProxy;
		private IHubProxy _CommonHubProxy;
		/// <summary>
		/// Disposed and replaced on each ResetConnection; the StateChanged handler attached to it
		/// in Init is what keeps ConnectionState in step.
		/// </summary>
		private HubConnection _HubConnection;
		private IHubProxy _UserHubProxy;
		/// <summary>
		/// Filled by the common hub's SetFeature callback; entries are added or overwritten, never
		/// removed here.
		/// </summary>
		public Dictionary<Feature, bool> Features { get; } = new Dictionary<Feature, bool>();

        private ServerConnector()
		{
			// A reconnect from the settings counts as successful only when the rebuilt login
			// reaches at least User level, so AlmostUser or None report failure.
			Settings.Instance.ConnectionSettingsViewModel.OnReconnect += async (sender, args) =>
			{
				args.ReconnectSuccessful = (await ResetConnection()) >= UserLevel.User;
			};

			// Runs with a five-second interval passed to PeriodicTask.Run. Setting Connecting
			// before awaiting means a tick that sees the state while this reset is still running
			// does not start another one, because the check only fires on Disconnected.
			PeriodicTask.Run(async () =>
			{
				if (ConnectionState == ConnectionState.Disconnected)
				{
					ConnectionState = ConnectionState.Connecting;
					await ResetConnection();
				}
			}, TimeSpan.FromSeconds(5));
        }

		/// <summary>
		/// Each cached collection has its own lock object. The property setters and the hub
		/// callbacks that change a list both take it, so an add, remove or edit never interleaves
		/// with a sync that swaps the list.
		/// </summary>
		private IList<User> _User;
		private readonly object _UserLock = new object();
		private IList<Software> _Software;
		private User _ConnectedUser;
		private IList<Article> _Articles;
		private readonly object _SoftwareLock = new object();
		private readonly object _ArticlesLock = new object();
		/// <summary>
		/// Single order of the logged-in user, fed by the user hub; separate from Order, which
		/// holds the admin hub's full list.
		/// </summary>
		private Order _UserOrder;
		private readonly object _UserOrderLock = new object();
		private IList<Order> _Order;
		private readonly object _OrderLock = new object();

        public User ConnectedUser
		{
			get { return _ConnectedUser; }
			// Besides storing the value, writes the user name to the client registry key, or
			// deletes that key when the user is cleared.
			private set
			{
				_ConnectedUser = value;

				var helper = new RegistryHelper(RegistryHelper.Client);
				if (_ConnectedUser != null)
					helper.Write(RegistryHelper.UserName, _ConnectedUser.UserName);
				else
					helper.DeleteKey(RegistryHelper.UserName);
			}
		}

        /// <summary>
        /// Updated by the hub connection's StateChanged handler set up in Init; Init and the
        /// periodic task in the constructor also set it directly.
        /// </summary>
        public ConnectionState ConnectionState { get; private set; }

        public static ServerConnector Instance
        {
            get { return _Instance ?? (_Instance = new ServerConnector()); }
        }

		/// <summary>
		/// Stops and disposes the current connection before Init builds a new one. The common proxy
		/// is not cleared here because Init reassigns it once it reaches hub setup.
		/// </summary>
		public async Task<UserLevel> ResetConnection()
		{
			if (_HubConnection != null)
			{
				_HubConnection.Stop();
				_HubConnection.Dispose();
				_HubConnection = null;
				_UserHubProxy = null;
				_AdminHubProxy = null;
			}
			return await Init();
		}


		public event EventHandler<SyncEventArgs<Software>> OnSoftwareSync;
		public event EventHandler<AddEventArgs<Software>> OnSoftwareAdded;
		public event EventHandler<EditEventArgs<Software>> OnSoftwareEdited;
		public event EventHandler<RemoveEventArgs<Software>> OnSoftwareRemoved;

		public event EventHandler<SyncEventArgs<Article>> OnArticleSync;
		public event EventHandler<AddEventArgs<Article>> OnArticleAdded;
		public event EventHandler<EditEventArgs<Article>> OnArticleEdited;
		public event EventHandler<RemoveEventArgs<Article>> OnArticleRemoved;

		public event EventHandler<SyncEventArgs<User>> OnUserSync;
		public event EventHandler<AddEventArgs<User>> OnUserAdded;
		public event EventHandler<EditEventArgs<User>> OnUserEdited;
		public event EventHandler<RemoveEventArgs<User>> OnUserRemoved;

		public event EventHandler<SyncEventArgs<Order>> OnSyncUserOrder;
		public event EventHandler<EditEventArgs<Order>> OnEditUserOrder;
		public event EventHandler<RemoveEventArgs<Order>> OnRemoveUserOrder;

		public event EventHandler<SyncEventArgs<Order>> OnOrderSync;
		public event EventHandler<AddEventArgs<Order>> OnOrderAdded;
		public event EventHandler<EditEventArgs<Order>> OnOrderEdited;
		public event EventHandler<RemoveEventArgs<Order>> OnOrderRemoved;

		public event EventHandler<StateChangeEventArgs> StateChanged;
		public event EventHandler<LoginChangedEventArgs> LoginChanged;
		public event ProgressChangedEventHandler OnStartUpProgressChanged;
		public event EventHandler<ConsoleEventArgs> ConsoleWriteLine;
		public event EventHandler<FeatureChangedEventArgs> FeatureChanged;

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Nicht verwendete Parameter entfernen", Justification = "<Ausstehend>")]
#pragma warning disable AsyncFixer02 // Long-running or blocking operations inside an async method
		public async Task<UserLevel> Init()
		{
			StartUpProgressChanged("Initialisieren...");
			var userLevel = UserLevel.None;
			try
			{
				var serverUrl = Settings.Instance.ConnectionSettingsViewModel.Server;
				serverUrl = serverUrl.TrimEnd('/');
				serverUrl = serverUrl + ":" + Settings.Instance.ConnectionSettingsViewModel.Port + "/";

				// The HTTP login in InitConnection and the HubConnection share one cookie
				// container, so cookies set by the login response go along with the hub requests.
				var cookieContainer = new CookieContainer();

				try
				{
					// A null result counts as None. AlmostUser returns before any hub connection
					// is created, so _HubConnection stays null after a reset and the state stays
					// disconnected for the periodic reset.
					userLevel = await InitConnection(serverUrl, cookieContainer) ?? UserLevel.None;
					if (userLevel == UserLevel.AlmostUser)
					{
						ConnectionState = ConnectionState.Disconnected;
						return userLevel;
					}
				}
				catch (Exception exception)
				{
					// A failed login request is logged and the login is cleared. Setup still
					// continues with userLevel None, so only the common hub is connected.
					Console.WriteLine(exception);
					OnLoginChanged(null);
				}

				StartUpProgressChanged("Hubs verbinden...");
				_HubConnection = new HubConnection(serverUrl);
				_HubConnection.CookieContainer = cookieContainer;

				// This is a process-wide ServicePointManager setting. It raises the per-host
				// connection limit for every connection that uses it, not just this hub.
				ServicePointManager.DefaultConnectionLimit = 10;

				_HubConnection.StateChanged += stateChange =>
				{
					ConnectionState = stateChange.NewState;
					Console.WriteLine(@"State Changed: {0}", stateChange.NewState);
					StateChanged?.Invoke(this, new StateChangeEventArgs {StateChange = stateChange});
				};
				_HubConnection.Error += exception => { Console.WriteLine(@"Error Occured: {0}", exception); };
				_HubConnection.Reconnecting += () => { Console.WriteLine(@"Reconnecting"); };
				// After an automatic reconnect, asks each hub proxy that is still set to sync
				// again. Proxies cleared by a logout are skipped through the null-conditional
				// calls.
				_HubConnection.Reconnected += () =>
				{
					Console.WriteLine(@"Reconnected");
				    _CommonHubProxy?.Invoke("Sync");
				    _UserHubProxy?.Invoke("Sync");
				    _AdminHubProxy?.Invoke("Sync");
				};
				// Every proxy and its callbacks must be in place before Start, since the SignalR
				// client does not allow creating hub proxies on a started connection.
				_CommonHubProxy = _HubConnection.CreateHubProxy("commonHub");
				InitCommon(_CommonHubProxy);
				if (userLevel >= UserLevel.User)
				{
					_UserHubProxy = _HubConnection.CreateHubProxy("userHub");
					InitSoftware(_UserHubProxy);
					InitArticle(_UserHubProxy);
					InitUser(_UserHubProxy);
					InitOrder(_UserHubProxy);
				}
				if (userLevel >= UserLevel.Admin)
				{
					_AdminHubProxy = _HubConnection.CreateHubProxy("adminHub");
					InitAdminUser(_AdminHubProxy);
					InitAdminConsole(_AdminHubProxy);
					InitAdminOrder(_AdminHubProxy);
				}

				await _HubConnection.Start();


				StartUpProgressChanged("Synchronisieren...");
				// Sync runs in the order common, user, admin. The null checks cover proxies
				// cleared by OnLoginChanged(null) while the connection was starting.
				await _CommonHubProxy.Invoke("Sync");
				if (userLevel >= UserLevel.User && _UserHubProxy != null)
				{
					StartUpProgressChanged("User synchronisieren...");
					await _UserHubProxy.Invoke("Sync");
				}
				if (userLevel >= UserLevel.Admin && _AdminHubProxy != null)
				{
					StartUpProgressChanged("Admin synchronisieren...");
					await _AdminHubProxy.Invoke("Sync");
				}

            }
			catch (Exception exception)
			{
				// Any failure in URL building, hub setup, start or sync makes Init return None.
				Console.WriteLine(exception);
				userLevel = UserLevel.None;
			}

			return userLevel;

		}
#pragma warning restore AsyncFixer02 // Long-running or blocking operations inside an async method

		/// <summary>
		/// Logs in with a form-encoded POST and returns the reply body parsed as a UserLevel. Every
		/// path that does not throw returns a non-null value.
		/// </summary>
		private async Task<UserLevel?> InitConnection(string serverUrl, CookieContainer cookieContainer)
		{
			StartUpProgressChanged("Verbindung aufbauen...");

			// PathString values such as LoginPath begin with a slash, so the trailing one added in
			// Init is removed first to avoid a double slash.
			serverUrl = serverUrl.TrimEnd('/');

			var loginUrl = serverUrl + CookieAuthenticationDefaults.LoginPath;

			var userName = Settings.Instance.ConnectionSettingsViewModel.UserName;
			var password = Settings.Instance.ConnectionSettingsViewModel.Password;

			using (var httpClient = new HttpClient(new HttpClientHandler {CookieContainer = cookieContainer}))
			{
				UserLevel userLevel;
				StartUpProgressChanged("Anmelden...");
				// Null credentials are sent as empty values. Both are percent-escaped, so a
				// password "a&b" goes out as "a%26b" and cannot split the form fields.
				var requestContent =
					"UserName=" + Uri.EscapeDataString(userName ?? string.Empty) +
					"&Password=" + Uri.EscapeDataString(password ?? string.Empty);

				var loginResponse = await httpClient.PostAsync(loginUrl, new StringContent(requestContent, Encoding.UTF8,
					"application/x-www-form-urlencoded"));

				var responseString = await loginResponse.Content.ReadAsStringAsync();

				// A body naming a UserLevel member, or a number, is parsed. Anything else leaves
				// userLevel at the enum's zero value, and the failed parse is not reported
				// separately.
				Enum.TryParse(responseString, out userLevel);
				// At or below None, the connected user and the user and admin proxies are cleared.
				// The level is still returned, so Init goes on to connect only the common hub.
				if (userLevel <= UserLevel.None)
					OnLoginChanged(null);
				return userLevel;
			}
		}

		private void InitAdminConsole(IHubProxy adminHubProxy)
		{
			// Forwards each pushed console line to ConsoleWriteLine on the UI thread; the lines
			// are not stored here.
			adminHubProxy.On<string>("ConsoleWriteLine", writeLineContent =>
			{
				// The delegate is copied to a local, so a subscriber removed between the null
				// check and the queued call cannot make the call fail; the same pattern recurs in
				// every callback below.
				var handler = ConsoleWriteLine;
				if (handler != null)
				{
					Helper.Helper.RunOnUiThread(this, () => handler(this, new ConsoleEventArgs { Output = writeLineContent }), DispatcherPriority.ApplicationIdle);
				}
            });

		}

		/// <summary>
		/// User-hub callbacks for the logged-in account itself: edits update the stored credentials
		/// and the login, and Connected sets the login.
		/// </summary>
		private void InitUser(IHubProxy userHubProxy)
		{
			userHubProxy.On<User, User>("OnEdited", (oldUser, newUser) =>
			{
				// An edit whose new user has no name, no password and level None is dropped
				// entirely. This keeps it from overwriting the stored credentials or the connected
				// user with empty values.
				if (string.IsNullOrEmpty(newUser.Password) && string.IsNullOrEmpty(newUser.UserName) && newUser.UserLevel == UserLevel.None)
					return;
				var handler = OnUserEdited;
				if (handler != null)
					Helper.Helper.RunOnUiThread(this, () =>
					{
						handler(this,
							new EditEventArgs<User>
							{
								OldItem = oldUser,
								NewItem = newUser
							});
					}, DispatcherPriority.ApplicationIdle);
				// Storing the new name and password in the settings makes the next Init log in
				// with them.
				Settings.Instance.ConnectionSettingsViewModel.UserName = newUser.UserName;
				Settings.Instance.ConnectionSettingsViewModel.Password = newUser.Password;
				OnLoginChanged(newUser);
			});
			userHubProxy.On<User>("Connected", user =>
			{
				OnLoginChanged(user);
			});
		}

		/// <summary>
		/// The lock here only covers reading or swapping the reference. Sync replaces the list,
		/// while add, remove and edit callbacks change it in place under the same lock.
		/// </summary>
		public IList<User> User
		{
			get
			{
				lock (_UserLock)
				{
					return _User;
				}
			}
			private set
			{
				lock (_UserLock)
				{
					_User = value;
				}
			}
		}

		/// <summary>
		/// Admin-hub callbacks that keep User in step with pushes for all users. The user hub's
		/// OnEdited, registered in InitUser on another proxy, only tracks the logged-in account.
		/// </summary>
		private void InitAdminUser(IHubProxy adminHubProxy)
		{
			adminHubProxy.On<IEnumerable<User>>("SyncUser", userList =>
			{
				if (userList != null)
				{
					var handler = OnUserSync;

					if (handler != null)
					{
						Helper.Helper.RunOnUiThread(this, () =>
						{
							handler(this,
								new SyncEventArgs<User>
								{
									Items = userList
								});
						}, DispatcherPriority.ApplicationIdle);
					}
					lock (_UserLock)
					{
						// Copying into a new List keeps the cache separate from the enumerable
						// handed to OnUserSync handlers. The setter takes _UserLock again, which a
						// monitor allows on the same thread.
						User = new List<User>(userList);
					}
				}
			});
			adminHubProxy.On<User>("OnAdded", user =>
			{
				if (user != null)
				{
					var handler = OnUserAdded;
					if (handler != null)
					{
						Helper.Helper.RunOnUiThread(this, () => handler(this, new AddEventArgs<User> { Item = user }), DispatcherPriority.ApplicationIdle);
					}
					lock (_UserLock)
					{
						User.Add(user);
					}
				}
			});
			adminHubProxy.On<User>("OnRemoved", user =>
			{
				if (user != null)
				{
					var handler = OnUserRemoved;
					if (handler != null)
					{
						Helper.Helper.RunOnUiThread(this, () => handler(this, new RemoveEventArgs<User> { Item = user }), DispatcherPriority.ApplicationIdle);
					}
					lock (_UserLock)
					{
						// Removal matches by Id, so the pushed object need not be the cached
						// instance; an unknown Id changes nothing.
						var item = User.FirstOrDefault(x => x.Id.Equals(user.Id));
						if (item != null)
						{
							User.Remove(item);
						}
					}
				}
			});
			adminHubProxy.On<User, User>("OnEdited", (oldUser, newUser) =>
			{
				var handler = OnUserEdited;
				if (handler != null)
				{
					Helper.Helper.RunOnUiThread(this, () => handler(this, new EditEventArgs<User> { OldItem = oldUser, NewItem = newUser }), DispatcherPriority.ApplicationIdle);
				}
				lock (_UserLock)
				{
					// The edited entry keeps its place: a user at index 2 is replaced by the new
					// user at index 2. If the old Id is not cached, the edit is not added.
					var item = User.FirstOrDefault(x => x.Id.Equals(oldUser.Id));
					if (item != null)
					{
						var index = User.IndexOf(item);
						User.Remove(item);
						User.Insert(index, newUser);
					}
				}
			});
		}

		/// <summary>
		/// Needs _UserHubProxy, which exists only from User level. The admin methods below need
		/// _AdminHubProxy, which exists from Admin level. Both are null after a logout or reset
		/// until Init sets them again.
		/// </summary>
		public async Task<User> EditUser(User user)
		{
			return await _UserHubProxy.Invoke<User>("EditUser", user);
		}

		public async Task<User> AdminCreateUser(User user)
		{
			return await _AdminHubProxy.Invoke<User>("AddUser", user);
		}
		public async Task<User> AdminEditUser(User user)
		{
			return await _AdminHubProxy.Invoke<User>("EditUser", user);
		}
		public async Task<bool> AdminDeleteUser(User user)
		{
			return await _AdminHubProxy.Invoke<bool>("DeleteUser", user);
		}
		private void InitAdminArticle(IHubProxy adminHubProxy)
		{
		}

		/// <summary>
		/// These return the server's result directly. The local Articles list changes only through
		/// the callbacks registered in InitArticle.
		/// </summary>
		public async Task<Article> AdminCreateArticle(Article article)
		{
			return await _AdminHubProxy.Invoke<Article>("AddArticle", article);
		}
		public async Task<Article> AdminEditArticle(Article article)
		{
			return await _AdminHubProxy.Invoke<Article>("EditArticle", article);
		}
		public async Task<bool> AdminDeleteArticle(Article article)
		{
			return await _AdminHubProxy.Invoke<bool>("DeleteArticle", article);
		}

		private void InitCommon(IHubProxy commonHubProxy)
		{
			// Feature flags are set through the dictionary indexer, so a repeated feature
			// overwrites its earlier value. The common hub gets this callback at every login
			// level.
			commonHubProxy.On<Feature, bool>("SetFeature", (feature, isEnabled) =>
			{
				Features[feature] = isEnabled;

				var handler = FeatureChanged;
				if (handler != null)
				{
					Helper.Helper.RunOnUiThread(this, () => 
						handler(this, new FeatureChangedEventArgs { Feature = feature, IsEnabled = isEnabled }), DispatcherPriority.ApplicationIdle);
				}
			});
		}

		/// <summary>
		/// Registration runs over the common hub, which Init creates whatever the login level. It
		/// sends the user name and password held in the settings plus the given names.
		/// </summary>
		public async Task<bool> Register(string name, string lastName)
		{
			// A disconnected client first rebuilds its connection. The state is then polled up to
			// 10 times at 400 ms, so the call waits at most about 4 seconds for Connected.
			if (ConnectionState == ConnectionState.Disconnected)
			{
				await ResetConnection();
			}
			for (var i = 0; i < 10 && ConnectionState != ConnectionState.Connected; ++i)
			{
				Thread.Sleep(400);
			}
			if (ConnectionState != ConnectionState.Connected)
			{
				MessageBox.Show("Der Server kann momentan nicht erreicht werden.");
				return false;
			}
			var registerResult = await _CommonHubProxy.Invoke<RegisterResult>("Register", Settings.Instance.ConnectionSettingsViewModel.UserName,
				Settings.Instance.ConnectionSettingsViewModel.Password,
				name, lastName);
			// Successful shows an information box and returns true. Error and UserNameExists show
			// their message and return false, and any other value throws.
			switch (registerResult)
			{
				case RegisterResult.Successful:
					MessageBox.Show("Registrierung erfolgreich. Bitte unterschriebene Einverständniserklärung beim Administrator abgeben.",
                        "Registrieren erfolgreich", MessageBoxButton.OK, MessageBoxImage.Information);
					break;
				case RegisterResult.Error:
					MessageBox.Show("Es ist ein unerwarteter Fehler aufgetreten.");
					return false;
				case RegisterResult.UserNameExists:
					MessageBox.Show("Der Benutzername ist bereits vergeben.");
					return false;
				default:
					throw new ArgumentOutOfRangeException();
			}
			return true;
		}

		public IList<Software> Software
		{
			get
			{
				lock (_SoftwareLock)
				{
					return _Software;
				}
			}
			private set
			{
				lock (_SoftwareLock)
				{
					_Software = value;
				}
			}
		}

		/// <summary>
		/// Software entries are matched by Name, not Id, for removal and edit. An added item is
		/// appended without a duplicate check.
		/// </summary>
		private void InitSoftware(IHubProxy hubProxy)
		{
			hubProxy.On<IEnumerable<Software>>("SyncSoftware", software =>
			{
				if (software != null)
				{
					var handler = OnSoftwareSync;

					if (handler != null)
					{
						Helper.Helper.RunOnUiThread(this, () =>
						{
							handler(this,
								new SyncEventArgs<Software>
								{
									Items = software
								});
						}, DispatcherPriority.ApplicationIdle);
					}
					// Replaces the cache with a copy; the setter takes _SoftwareLock itself.
					Software = new List<Software>(software);
				}
			});
			
			hubProxy.On<Software>("OnSoftwareAdded", software =>
			{
				if (software != null)
				{
					var handler = OnSoftwareAdded;

					if (handler != null)
					{
						Helper.Helper.RunOnUiThread(this, () => handler(this, new AddEventArgs<Software> { Item = software }),
							DispatcherPriority.ApplicationIdle);
					}
					lock (_SoftwareLock)
					{
						Software.Add(software);
					}
				}
			});

			hubProxy.On<Software>("OnSoftwareRemoved", software =>
			{
				if (software != null)
				{
					var handler = OnSoftwareRemoved;

					if (handler != null)
					{
						Helper.Helper.RunOnUiThread(this, () => handler(this, new RemoveEventArgs<Software> { Item = software }),
							DispatcherPriority.ApplicationIdle);
					}
					lock (_SoftwareLock)
					{
						var item = Software.FirstOrDefault(x => x.Name.Equals(software.Name));
						if (item != null)
						{
							Software.Remove(item);
						}
					}
				}
			});

			hubProxy.On<Software, Software>("OnSoftwareEdited", (oldSoftware, newSoftware) =>
			{
				var handler = OnSoftwareEdited;
				if (handler != null)
				{
					Helper.Helper.RunOnUiThread(this, () => handler(this, new EditEventArgs<Software> { OldItem = oldSoftware, NewItem = newSoftware }),
						DispatcherPriority.ApplicationIdle);
				}
				lock (_SoftwareLock)
				{
					var item = Software.FirstOrDefault(x => x.Name.Equals(oldSoftware.Name));
					if (item != null)
					{
						var index = Software.IndexOf(item);
						Software.Remove(item);
						Software.Insert(index, newSoftware);
					}
				}
			});
		}

		public void ReloadSoftware()
		{
			// The returned task is discarded, so this method returns without waiting for the
			// server.
			_AdminHubProxy.Invoke("ReloadSoftware");
		}

		public IList<Article> Articles
		{
			get
			{
				lock (_ArticlesLock)
				{
					return _Articles;
				}
			}
			private set
			{
				lock (_ArticlesLock)
				{
					_Articles = value;
				}
			}
		}

		/// <summary>
		/// Article edits find their cached entry by the old Name, while removals match by Id.
		/// </summary>
		private void InitArticle(IHubProxy hubProxy)
		{
			hubProxy.On<IEnumerable<Article>>("SyncArticle", article =>
			{
				if (article != null)
				{
					var handler = OnArticleSync;

					if (handler != null)
					{
						Helper.Helper.RunOnUiThread(this, () =>
						{
							handler(this,
								new SyncEventArgs<Article>
								{
									Items = article
								});
						}, DispatcherPriority.ApplicationIdle);
					}
					Articles = new List<Article>(article);
				}
			});

			hubProxy.On<Article, Article>("OnArticleEdited", (oldArticle, newArticle) =>
			{
				var handler = OnArticleEdited;
				if (handler != null)
				{
					Helper.Helper.RunOnUiThread(this, () => handler(this, new EditEventArgs<Article> { OldItem = oldArticle, NewItem = newArticle }),
						DispatcherPriority.ApplicationIdle);
				}
				lock (_ArticlesLock)
				{
					var item = Articles.FirstOrDefault(x => x.Name.Equals(oldArticle.Name));
					if (item != null)
					{
						var index = Articles.IndexOf(item);
						Articles.Remove(item);
						Articles.Insert(index, newArticle);
					}
				}
			});

			hubProxy.On<Article>("OnArticleAdded", article =>
			{
				if (article != null)
				{
					var handler = OnArticleAdded;

					if (handler != null)
					{
						Helper.Helper.RunOnUiThread(this, () => handler(this, new AddEventArgs<Article> { Item = article }),
							DispatcherPriority.ApplicationIdle);
					}
					lock (_ArticlesLock)
					{
						Articles.Add(article);
					}
				}
			});

			hubProxy.On<Article>("OnArticleRemoved", article =>
			{
				if (article != null)
				{
					var handler = OnArticleRemoved;

					if (handler != null)
					{
						Helper.Helper.RunOnUiThread(this, () => handler(this, new RemoveEventArgs<Article> { Item = article }),
							DispatcherPriority.ApplicationIdle);
					}
					lock (_ArticlesLock)
					{
						var item = Articles.FirstOrDefault(x => x.Id.Equals(article.Id));
						if (item != null)
						{
							Articles.Remove(item);
						}
					}
				}
			});
		}

		public Order UserOrder
		{
			get
			{
				lock (_UserOrderLock)
				{
					return _UserOrder;
				}
			}
			private set
			{
				lock (_UserOrderLock)
				{
					_UserOrder = value;
				}
			}
		}

		/// <summary>
		/// User-hub order callbacks track only the current user's single order. The admin hub
		/// registers the same method names on its own proxy for the full Order list.
		/// </summary>
		private void InitOrder(IHubProxy hubProxy)
		{
			hubProxy.On<Order>("SyncOrder", order =>
			{
				if (order != null)
				{
					var handler = OnSyncUserOrder;

					if (handler != null)
					{
						Helper.Helper.RunOnUiThread(this, () =>
						{
							// The single order is wrapped in a one-element array so
							// OnSyncUserOrder uses the same SyncEventArgs shape as the list syncs.
							handler(this,
								new SyncEventArgs<Order>
								{
									Items = new[] { order }
								});
						}, DispatcherPriority.ApplicationIdle);
					}
					lock (_UserOrderLock)
					{
						UserOrder = order;
					}
				}
			});

			hubProxy.On<Order, Order>("OnOrderEdited", (oldOrder, newOrder) =>
			{
				var handler = OnEditUserOrder;
				if (handler != null)
				{
					Helper.Helper.RunOnUiThread(this, () => handler(this, new EditEventArgs<Order> { OldItem = oldOrder, NewItem = newOrder }), DispatcherPriority.ApplicationIdle);
				}
				lock (_UserOrderLock)
				{
					// An edit replaces UserOrder unconditionally, without comparing Ids.
					UserOrder = newOrder;
				}
			});

			hubProxy.On<Order>("OnOrderRemoved", removedOrder =>
			{
				var handler = OnRemoveUserOrder;

				if (handler != null)
				{
					Helper.Helper.RunOnUiThread(this, () => handler(this, new RemoveEventArgs<Order> { Item = removedOrder }), DispatcherPriority.ApplicationIdle);
				}
				lock (_UserOrderLock)
				{
					// A removal clears UserOrder only when the Ids match, so removing some other
					// order leaves it in place.
					if (UserOrder != null && UserOrder.Id == removedOrder.Id)
					{
						UserOrder = null;
					}
				}
			});
		}

		public async Task<Order> PlaceOrder(Order order)
		{
			// Needs the user hub. The returned order comes from the server, and UserOrder changes
			// only through the callbacks in InitOrder.
			return await _UserHubProxy.Invoke<Order>("AddOrder", order);
		}

		public IList<Order> Order
		{
			get
			{
				lock (_OrderLock)
				{
					return _Order;
				}
			}
			private set
			{
				lock (_OrderLock)
				{
					_Order = value;
				}
			}
		}

		/// <summary>
		/// Admin view of all orders: a sync replaces the list with a copy, an add appends, and
		/// edits and removals find their entry by Id.
		/// </summary>
		private void InitAdminOrder(IHubProxy hubProxy)
		{
			hubProxy.On<IEnumerable<Order>>("SyncOrder", order =>
			{
				if (order != null)
				{
					var handler = OnOrderSync;

					if (handler != null)
					{
						Helper.Helper.RunOnUiThread(this, () =>
						{
							handler(this,
								new SyncEventArgs<Order>
								{
									Items = order
								});
						}, DispatcherPriority.ApplicationIdle);
					}
					Order = new List<Order>(order);
				}
			});

			hubProxy.On<Order>("OnOrderAdded", order =>
			{
				if (order != null)
				{
					var handler = OnOrderAdded;

					if (handler != null)
					{
						Helper.Helper.RunOnUiThread(this, () => handler(this, new AddEventArgs<Order> { Item = order }),
							DispatcherPriority.ApplicationIdle);
					}
					lock (_OrderLock)
					{
						Order.Add(order);
					}
				}
			});

			hubProxy.On<Order, Order>("OnOrderEdited", (oldOrder, newOrder) =>
			{
				var handler = OnOrderEdited;
				if (handler != null)
				{
					Helper.Helper.RunOnUiThread(this, () => handler(this, new EditEventArgs<Order> { OldItem = oldOrder, NewItem = newOrder }), DispatcherPriority.ApplicationIdle);
				}
				lock (_OrderLock)
				{
					// An edit keeps the order at its old index; an unknown Id leaves the list
					// unchanged.
					var item = Order.FirstOrDefault(x => x.Id.Equals(oldOrder.Id));
					if (item != null)
					{
						var index = Order.IndexOf(item);
						Order.Remove(item);
						Order.Insert(index, newOrder);
					}
				}
			});

			hubProxy.On<Order>("OnOrderRemoved", removedOrder =>
			{
				var handler = OnOrderRemoved;

				if (handler != null)
				{
					Helper.Helper.RunOnUiThread(this, () => handler(this, new RemoveEventArgs<Order> { Item = removedOrder }), DispatcherPriority.ApplicationIdle);
				}
				lock (_OrderLock)
				{
					var item = Order.FirstOrDefault(x => x.Id.Equals(removedOrder.Id));
					if (item != null)
					{
						Order.Remove(item);
					}
				}
			});
		}

		public async Task<Order> AdminEditOrder(Order order)
		{
			return await _AdminHubProxy.Invoke<Order>("EditOrder", order);
		}

		public async Task AdminClearOrder()
		{
			await _AdminHubProxy.Invoke("ClearOrders");
		}

		/// <summary>
		/// Sets ConnectedUser, which also writes or deletes the registry user name. A null user
		/// also drops the user and admin proxies, while the hub connection itself stays open.
		/// </summary>
		private void OnLoginChanged(User user)
		{
			ConnectedUser = user;
			if (user == null)
			{
				_AdminHubProxy = null;
				_UserHubProxy = null;
			}
			var loginHandler = LoginChanged;
			if (loginHandler != null)
			{
				// The queued call reads ConnectedUser when it runs. If the login changes again
				// before the UI thread gets to it, the event carries the newer user.
				Helper.Helper.RunOnUiThread(this, () => loginHandler(this, new LoginChangedEventArgs
				{
					ConnectedUser = ConnectedUser
				}), DispatcherPriority.ApplicationIdle);
			}
		}
		/// <summary>
		/// Raised synchronously on the calling thread with 0 percent; the message travels as the
		/// UserState of ProgressChangedEventArgs.
		/// </summary>
		private void StartUpProgressChanged(string message)
		{
			var handler = OnStartUpProgressChanged;
			handler?.Invoke(this, new ProgressChangedEventArgs(0, message));
        }
	}
}
