/*
 * Acts as the main window's view model: it holds one instance of each page view model and exposes
 * the page currently shown as CurrentView. The constructor takes a snapshot of the server
 * connector's user, feature flags and connection state, then subscribes to that connector's
 * events. Login, logout and feature toggles all pass through GetDefaultView to pick a page, and
 * the feature setters move away from a page whose feature has just been turned off. A timer
 * refreshes the total download speed from the software list.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows.Input;
using ClientSettings;
using Common;
using Common.Models;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.AspNet.SignalR.Client;
using MahApps.Metro;
using MaterialDesignColors;
using MaterialDesignThemes.Wpf;
using SWManager.Controls;
using SWManager.ViewModels;
using SWManager.ViewModels.Admin;

namespace SWManager
{
    public class MainWindowViewModel : ViewModelBase
    {
        private ConnectionState _ConnectionState;
        private ViewModelBase _CurrentView;

        /// <summary>
        /// Property for receiving the download speed
        /// </summary>
        private long _DownloadSpeed;

        /// <summary>
        /// Both features start enabled and keep that value unless the connector's Features map
        /// holds an entry for them or a FeatureChanged event arrives.
        /// </summary>
        private bool _IsSoftwareEnabled = true;
        private bool _IsOrdersEnabled = true;
        private ICommand _ShowSettingsCommand;
        private User _ConnectedUser;
        private ICommand _ShowViewCommand;
        private ICommand _LogoutCommand;
        private SoftwareInstallerViewModel _SoftwareInstallerViewModel;

        public SoftwareInstallerViewModel SoftwareInstallerViewModel
        {
            get { return _SoftwareInstallerViewModel; }
            set
            {
                _SoftwareInstallerViewModel = value;
                OnPropertyChanged("SoftwareInstallerViewModel");
            }
        }
        public LoginViewModel LoginViewModel { get; set; }
        public SettingsViewModel SettingsViewModel { get; set; }
        public ServerConsoleViewModel ServerConsoleViewModel { get; set; }
        public UserViewModel UserViewModel { get; set; }
        public ArticleViewModel ArticleViewModel { get; set; }
        public OrderViewModel OrderViewModel { get; set; }
        public AdminOrderViewModel AdminOrderViewModel { get; set; }

        public ConnectionState ConnectionState
        {
            get { return _ConnectionState; }
            set
            {
                _ConnectionState = value;
                OnPropertyChanged("ConnectionState");
            }
        }

        public User ConnectedUser
        {
            get { return _ConnectedUser; }
            set
            {
                // The setter also raises change notifications for IsAdmin, IsOrdersEnabled and
                // IsSoftwareEnabled, so bindings read them again. IsAdmin and IsOrdersEnabled both
                // read the user.
                _ConnectedUser = value;
                OnPropertyChanged("ConnectedUser");
                OnPropertyChanged("IsAdmin");
                OnPropertyChanged("IsOrdersEnabled");
                OnPropertyChanged("IsSoftwareEnabled");
            }
        }

        public bool IsAdmin
        {
            // The UserLevel comparison depends on the numeric order of the enum, where Admin and
            // higher count as admin.
            get { return ConnectedUser != null && ConnectedUser.UserLevel >= UserLevel.Admin; }
        }

        public ConnectionSettingsViewModel ConnectionSettings
        {
            get { return Settings.Instance.ConnectionSettingsViewModel; }
        }


        /// <summary>
        /// Default Constructor
        /// </summary>
        public MainWindowViewModel()
        {
            // Every page view model is created first, because GetDefaultView returns these
            // instances and the feature setters compare CurrentView with them by reference.
            SoftwareInstallerViewModel = new SoftwareInstallerViewModel();
            SettingsViewModel = new SettingsViewModel();
            ServerConsoleViewModel = new ServerConsoleViewModel();
            UserViewModel = new UserViewModel();
            ArticleViewModel = new ArticleViewModel();
            LoginViewModel = new LoginViewModel();
            OrderViewModel = new OrderViewModel();
            AdminOrderViewModel = new AdminOrderViewModel();

            // Features are loaded before the default view is chosen, so the first page respects
            // them. CurrentView is still null at this point, so the feature setters cannot switch
            // pages yet.
            InitFeatures();

            // The user must be set before GetDefaultView runs, because it goes to the login page
            // whenever ConnectedUser is null.
            ConnectedUser = ServerConnector.Instance.ConnectedUser;
            CurrentView = GetDefaultView();
            ConnectionState = ServerConnector.Instance.ConnectionState;
            // The handlers are attached only after the initial snapshot, so later events update
            // values that are already set.
            ServerConnector.Instance.StateChanged +=
                ConnectionStateChanged;
            ServerConnector.Instance.LoginChanged +=
                LoginChanged;
            ServerConnector.Instance.FeatureChanged +=
                OnFeatureChanged;

            // This runs every 500 ms on a thread-pool thread. The sum of Speed over Downloading
            // entries is taken on the UI thread at ApplicationIdle priority, where the Software
            // collection changes. For example, two downloads at 300 and 200 give a DownloadSpeed
            // of 500.
            var timer = new Timer(500);
            timer.Elapsed += (sender, args) =>
            {
                Helper.Helper.RunOnUiThread(this, () => { DownloadSpeed = SoftwareInstallerViewModel.Software.Where(x => x.State == SoftwareState.Downloading).Sum(x => x.Speed); }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            };
            timer.Start();
        }

        /// <summary>
        /// Called when a feature is changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="featureChangedEventArgs"></param>
        private void OnFeatureChanged(object sender, FeatureChangedEventArgs featureChangedEventArgs)
        {
            // Only SOFTWARE and ORDERS are handled. Any other feature value throws
            // ArgumentOutOfRangeException in the event handler.
            switch (featureChangedEventArgs.Feature)
            {
                case Feature.SOFTWARE:
                    IsSoftwareEnabled = featureChangedEventArgs.IsEnabled;
                    break;
                case Feature.ORDERS:
                    IsOrdersEnabled = featureChangedEventArgs.IsEnabled;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void InitFeatures()
        {
            // A feature with no key in the map keeps its default of true.
            if (ServerConnector.Instance.Features.ContainsKey(Feature.SOFTWARE))
            {
                IsSoftwareEnabled = ServerConnector.Instance.Features[Feature.SOFTWARE];
            }
            if (ServerConnector.Instance.Features.ContainsKey(Feature.ORDERS))
            {
                IsOrdersEnabled = ServerConnector.Instance.Features[Feature.ORDERS];
            }
        }

        public long DownloadSpeed
        {
            get { return _DownloadSpeed; }
            set
            {
                _DownloadSpeed = value;
                OnPropertyChanged("DownloadSpeed");
            }
        }

        public bool IsSoftwareEnabled
        {
            get { return _IsSoftwareEnabled; }
            set
            {
                _IsSoftwareEnabled = value;
                OnPropertyChanged("IsSoftwareEnabled");
                // Turning the feature off while its page is shown falls back to the default view.
                // For example, a logged-in user with orders still enabled is moved to
                // OrderViewModel.
                if (!_IsSoftwareEnabled && CurrentView == SoftwareInstallerViewModel)
                {
                    CurrentView = GetDefaultView();
                }
            }
        }

        public bool IsOrdersEnabled
        {
            // The getter reports false whenever no user is connected, even if the stored flag is
            // true. The setter's check below reads the raw field instead.
            get { return _ConnectedUser != null && _IsOrdersEnabled; }
            set
            {
                _IsOrdersEnabled = value;
                OnPropertyChanged("IsOrdersEnabled");
                if (!_IsOrdersEnabled && CurrentView ==  OrderViewModel)
                {
                    CurrentView = GetDefaultView();
                }
            }
        }

        /// <summary>
        /// The priority order is: login when no user is connected, then software, orders, the admin
        /// console, and finally settings. For example, a logged-in non-admin with both features off
        /// lands on SettingsViewModel.
        /// </summary>
        private ViewModelBase GetDefaultView()
        {
            if (ConnectedUser == null)
            {
                return LoginViewModel;
            }
            if(IsSoftwareEnabled)
            {
                return SoftwareInstallerViewModel;
            }
            if(IsOrdersEnabled)
            {
                return OrderViewModel;
            }
            if (IsAdmin)
            {
                return ServerConsoleViewModel;
            }
            return SettingsViewModel;
        }

        private void LoginChanged(object sender, LoginChangedEventArgs loginChangedEventArgs)
        {
            // When the incoming user equals the current one under ==, nothing changes, so the page
            // being shown stays in place.
            if (ConnectedUser == loginChangedEventArgs.ConnectedUser)
            {
                return;
            }
            ConnectedUser = loginChangedEventArgs.ConnectedUser;
            if (ConnectedUser == null)
            {
                CurrentView = LoginViewModel;
            }
            else
            {
                CurrentView = GetDefaultView();
            }
        }

        private void ConnectionStateChanged(object sender, StateChangeEventArgs stateChangeEventArgs)
        {
            // Only the new state is kept; the previous state in the event is not used.
            ConnectionState = stateChangeEventArgs.StateChange.NewState;
        }

        /// <summary>
        /// Gets the show settings command.
        /// </summary>
        public ICommand ShowSettingsCommand
        {
            // The command is created on first access and the same instance is returned after that.
            get { return _ShowSettingsCommand ?? (_ShowSettingsCommand = new RelayCommand<object>(ExecuteShowSettingsCommand)); }
        }

        private void ExecuteShowSettingsCommand(object o)
        {
            SettingsWindow.ShowSettings();
        }

        public ViewModelBase CurrentView
        {
            get { return _CurrentView; }
            set
            {
                _CurrentView = value;
                OnPropertyChanged("CurrentView");
            }
        }

        public ICommand ShowViewCommand
        {
            get
            {
                return _ShowViewCommand ?? (_ShowViewCommand = new RelayCommand<object>(ExecuteShowViewCommand));
            }
        }

        private void ExecuteShowViewCommand(object commandParameter)
        {
            // The parameter's string form must exactly match one of the view model names below.
            // Any other string throws ArgumentException, and a null parameter throws when ToString
            // is called on it.
            switch (commandParameter.ToString())
            {
                case "SoftwareInstallerViewModel":
                    CurrentView = SoftwareInstallerViewModel;
                    break;
                case "LoginViewModel":
                    CurrentView = LoginViewModel;
                    break;
                case "SettingsViewModel":
                    CurrentView = SettingsViewModel;
                    break;
                case "ServerConsoleViewModel":
                    CurrentView = ServerConsoleViewModel;
                    break;
                case "UserViewModel":
                    CurrentView = UserViewModel;
                    break;
                case "ArticleViewModel":
                    CurrentView = ArticleViewModel;
                    break;
                case "OrderViewModel":
                    CurrentView = OrderViewModel;
                    break;
                case "AdminOrderViewModel":
                    CurrentView = AdminOrderViewModel;
                    break;
                default:
                    throw new ArgumentException("commandParameter");
            }
        }

        public ICommand LogoutCommand
        {
            get { return _LogoutCommand ?? (_LogoutCommand = new RelayCommand<object>(ExecuteLogoutCommand)); }
        }

        /// <summary>
        /// The local user and view are cleared first, so the login page appears before the awaited
        /// connection reset finishes.
        /// </summary>
        private async void ExecuteLogoutCommand(object commandParameter)
        {
            ConnectedUser = null;
            CurrentView = LoginViewModel;
            // Only the password is emptied; the other connection settings stay as they are for the
            // next login.
            Settings.Instance.ConnectionSettingsViewModel.Password = string.Empty;
            await ServerConnector.Instance.ResetConnection();
        }
    }
}
