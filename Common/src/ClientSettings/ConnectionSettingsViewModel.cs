/*
 * Holds the server address, port, user name and password that the client connects with. Every
 * setter stores the value, raises the property change and then calls Settings.Save, so each
 * assignment is saved at once, even one that leaves the value as it was. The reconnect command
 * does no connecting itself: it only raises OnReconnect, and whoever subscribes does the work.
 */
using System;
using System.Windows.Input;
using Common;
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;

namespace ClientSettings
{
    /// <summary>
    /// ExecuteReconnectCommand sends this with ReconnectSuccessful at its default of false.
    /// </summary>
    public class ReconnectEventArgs : EventArgs
    {
        public bool ReconnectSuccessful { get; set; }
    }

    public class ConnectionSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// These defaults stand until an assignment replaces them; the address carries no port,
        /// which is kept apart in Port.
        /// </summary>
        private string _Server = "http://localhost";
        private int _Port = 8080;
        private string _UserName;
        private string _Password;
        /// <summary>
        /// Created on the first read of ReconnectCommand and reused after that, so bindings always
        /// get the same instance.
        /// </summary>
        private ICommand _ReconnectCommand;

        public event EventHandler<ReconnectEventArgs> OnReconnect;

        public string Server
        {
            get { return _Server; }
            set
            {
                _Server = value;
                OnPropertyChanged(nameof(Server));
                Settings.Save();
            }
        }

        public int Port
        {
            get { return _Port; }
            set
            {
                _Port = value;
                OnPropertyChanged(nameof(Port));
                Settings.Save();
            }
        }

        public string UserName
        {
            get { return _UserName; }
            set
            {
                _UserName = value;
                OnPropertyChanged(nameof(UserName));
                Settings.Save();
            }
        }

        public string Password
        {
            get { return _Password; }
            set
            {
                _Password = value;
                OnPropertyChanged(nameof(Password));
                Settings.Save();
            }
        }

        /// <summary>
        /// Asks the server connector to connect again with these settings.
        /// </summary>
        [JsonIgnore]
        public ICommand ReconnectCommand => _ReconnectCommand ?? (_ReconnectCommand = new RelayCommand<object>(ExecuteReconnectCommand));

        private void ExecuteReconnectCommand(object o)
        {
            // A new args object is made for each call; with no subscriber, the null-conditional
            // call makes the command do nothing.
            OnReconnect?.Invoke(this, new ReconnectEventArgs());
        }
    }
}
