/*
 * Lets the user sign in or register by writing the entered credentials into the shared connection
 * settings and then calling the server connector. Both commands take the view's PasswordBox as
 * their parameter, copy its password into settings and clear the box before the awaited server
 * call. LoginInProgress is set for the duration of each call, and each command's enable state
 * comes from error flags the view sets.
 */
using System;
using System.Security;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Common;
using Common.Models;
using ClientSettings;
using GalaSoft.MvvmLight.CommandWpf;

namespace SWManager.ViewModels
{
    public class LoginViewModel : ViewModelBase
    {
        #region Connection

        private bool _LoginInProgress = false;
        public bool LoginInProgress
        {
            get { return _LoginInProgress; }
            set
            {
                _LoginInProgress = value;
                OnPropertyChanged("LoginInProgress");
            }
        }



        /// <summary>
        /// Seeded once from the stored settings when the view model is created; typing changes only
        /// this field until login writes the filtered value back to settings.
        /// </summary>
        private string _UserName = Settings.Instance.ConnectionSettingsViewModel.UserName;

        /// <summary>
        /// Passes straight through to the shared settings without change notification; the commands
        /// fill it from the PasswordBox.
        /// </summary>
        public string Password
        {
            get { return Settings.Instance.ConnectionSettingsViewModel.Password; }
            set { Settings.Instance.ConnectionSettingsViewModel.Password = value; }
        }

        public string UserName
        {
            get { return _UserName; }
            set
            {
                _UserName = value;
                OnPropertyChanged("UserName");
            }
        }

        /// <summary>
        /// Computed on each read; the login command's CanExecute reads it whenever WPF requeries
        /// commands.
        /// </summary>
        public bool LoginHasErrors => UserNameHasError || PasswordHasError;

        public bool UserNameHasError { get; set; }

        private bool _PasswordHasError = false;

        public bool PasswordHasError
        {
            get { return _PasswordHasError; }
            set
            {
                _PasswordHasError = value;
                OnPropertyChanged("PasswordHasError");
            }
        }

        private ICommand _LoginCommand;

        public ICommand LoginCommand => _LoginCommand ?? (_LoginCommand = new RelayCommand<object>(ExecuteLoginCommand, CanExecuteLoginCommand));

        private bool CanExecuteLoginCommand(object o)
        {
            return !LoginHasErrors;
        }

        /// <summary>
        /// Anything other than a PasswordBox as parameter throws ArgumentException.
        /// </summary>
        private async void ExecuteLoginCommand(object o)
        {
            LoginInProgress = true;

            //get password instance
            PasswordBox passwordBox = o as PasswordBox;
            if (passwordBox == null)
                throw new ArgumentException("PasswordBox needed as Parameter");

            //Set Settings
            Regex userNameFilter = new Regex("heat", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // Every case-insensitive "heat" in the typed name becomes "Hack" before storing, e.g.
            // "Heather" is stored as "Hackher".
            Settings.Instance.ConnectionSettingsViewModel.UserName = userNameFilter.Replace(UserName, "Hack");
            Password = passwordBox.Password;
            passwordBox.Clear();

            // The reset runs only after name and password are in settings; None shows a generic
            // failure message, NeedsToBeVerified asks the user to hand a signed consent form to
            // the administrator, and other levels show nothing.
            var result = await ServerConnector.Instance.ResetConnection();
            switch (result)
            {
                case UserLevel.None:
                    MessageBox.Show("Es ist ein Fehler beim Anmelden aufgetreten.");
                    break;
                case UserLevel.NeedsToBeVerified:
                    MessageBox.Show("Bitte unterschriebene Einverständniserklärung beim Administrator abgeben.",
                        "Anmeldung nicht möglich", MessageBoxButton.OK, MessageBoxImage.Hand);
                    break;
            }
            LoginInProgress = false;
        }

        #endregion

        #region Register

        #region Properties and Commands

        public string Name { get; set; }
        public string LastName { get; set; }

        private string _RegistrationUserName;

        public string RegistrationUserName
        {
            get { return _RegistrationUserName; }
            set
            {
                _RegistrationUserName = value;
            }
        }

        /// <summary>
        /// Registration is blocked while any of the five flags is set; only the two password flags
        /// raise change events.
        /// </summary>
        public bool RegistrationHasErrors => RegistrationUserNameHasError || Password1HasError || Password2HasError || NameHasError || LastNameHasError;

        public bool NameHasError { get; set; }
        public bool LastNameHasError { get; set; }
        public bool RegistrationUserNameHasError { get; set; }

        private bool _Password1HasError = false;
        public bool Password1HasError
        {
            get { return _Password1HasError; }
            set
            {
                _Password1HasError = value;
                OnPropertyChanged("Password1HasError");
            }
        }

        private bool _Password2HasError = false;

        public bool Password2HasError
        {
            get { return _Password2HasError; }
            set
            {
                _Password2HasError = value;
                OnPropertyChanged("Password2HasError");
            }
        }

        private ICommand _RegisterCommand;

        public ICommand RegisterCommand => _RegisterCommand ?? (_RegisterCommand = new RelayCommand<object>(ExecuteRegisterCommand, CanExecuteRegisterCommand));

        private bool CanExecuteRegisterCommand(object o)
        {
            return !RegistrationHasErrors;
        }

        /// <summary>
        /// Same steps as login, but filters RegistrationUserName and calls Register instead of
        /// resetting the connection.
        /// </summary>
        private async void ExecuteRegisterCommand(object o)
        {
            LoginInProgress = true;
            //get password instance
            PasswordBox passwordBox = o as PasswordBox;
            if (passwordBox == null)
                throw new ArgumentException("PasswordBox needed as Parameter");

            //Set Settings
            Regex userNameFilter = new Regex("heat", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            Settings.Instance.ConnectionSettingsViewModel.UserName = userNameFilter.Replace(RegistrationUserName, "Hack");
            Password = passwordBox.Password;
            passwordBox.Clear();
            // Only first and last name are passed here; user name and password were written to
            // settings just before.
            await ServerConnector.Instance.Register(Name, LastName);

            LoginInProgress = false;

        }

        #endregion

        #endregion
    }
}
