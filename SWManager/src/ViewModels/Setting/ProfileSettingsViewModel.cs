/*
 * Holds an editable clone of the logged-in user, so profile edits do not touch
 * ServerConnector.Instance.ConnectedUser until they are saved. The clone is replaced on every
 * login change and on every user edit event, which discards unsaved input. Save and cancel are
 * enabled only while the edited user name is non-empty and differs from the connected user's name.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Common;
using Common.Models;
using GalaSoft.MvvmLight.CommandWpf;

// ReSharper disable ExplicitCallerInfoArgument

namespace SWManager.ViewModels.Setting
{
    public class ProfileSettingsViewModel : ViewModelBase
    {
        private ICommand _CancelChangesCommand;
        private ICommand _SaveChangesCommand;
        private User _User;

        public ProfileSettingsViewModel()
        {
            if (ServerConnector.Instance.ConnectedUser != null)
                User = ServerConnector.Instance.ConnectedUser.Clone() as User;

            ServerConnector.Instance.LoginChanged += (sender, args) =>
            {
                // On logout ConnectedUser is null, so User becomes null as well.
                User = args.ConnectedUser?.Clone() as User;
            };
            ServerConnector.Instance.OnUserEdited += (sender, args) =>
            {
                // Any user edit reported by the connector replaces the working copy with a clone
                // of the event's new item.
                User = args.NewItem?.Clone() as User;
            };
        }

        public User User
        {
            get { return _User; }
            set
            {
                _User = value;
                OnPropertyChanged("User");
            }
        }
        public ICommand SaveChangesCommand => _SaveChangesCommand ??
                                              (_SaveChangesCommand =
                                                  new RelayCommand<object>(ExecuteSaveChangesCommand,
                                                      CanExecuteSaveChangesCommand));
        public ICommand CancelChangesCommand => _CancelChangesCommand ??
                                                (_CancelChangesCommand =
                                                    new RelayCommand<object>(ExecuteCancelChangesCommand,
                                                        CanExecuteCancelChangesCommand));
        /// <summary>
        /// Only UserName counts as a change. For example, "anna" against "anna2" is true, while a
        /// name cleared to "" is false, so an empty name can never be saved.
        /// </summary>
        private bool UserHasChanges => ServerConnector.Instance.ConnectedUser != null &&
                                       !string.IsNullOrEmpty(User.UserName) &&
                                       !User.UserName.Equals(ServerConnector.Instance.ConnectedUser.UserName);

        private bool CanExecuteSaveChangesCommand(object arg)
        {
            return UserHasChanges;
        }

        private async void ExecuteSaveChangesCommand(object o)
        {
            // A null result signals failure; the working copy is kept either way, so the user can
            // retry.
            var userEdit = await ServerConnector.Instance.EditUser(User);
            if (userEdit == null)
                MessageBox.Show("Es ist ein fehler aufgetreten.");
        }

        private bool CanExecuteCancelChangesCommand(object arg)
        {
            return UserHasChanges;
        }

        private void ExecuteCancelChangesCommand(object obj)
        {
            // Cancel re-clones from the connector, throwing away local edits; with no login, User
            // is cleared.
            if (ServerConnector.Instance.ConnectedUser != null)
                User = ServerConnector.Instance.ConnectedUser.Clone() as User;
            else
                User = null;
        }
    }
}
