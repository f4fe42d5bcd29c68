/*
 * Keeps a bindable copy of the connector's user list and lets an admin create, edit and delete
 * users. The list is seeded from ServerConnector.Instance.User and follows the connector's user
 * events. The edit dialog works on a clone held in EditUser. CommitCommand and CancelCommand
 * receive the dialog's PasswordBox as their parameter, because its text is read directly and not
 * bound.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Common;
using Common.Models;
using GalaSoft.MvvmLight.CommandWpf;
using Security;

// ReSharper disable ExplicitCallerInfoArgument

namespace SWManager.ViewModels.Admin
{
    public class UserViewModel : ViewModelBase
    {
        private ObservableCollection<User> _User;

        public UserViewModel()
        {
            // Seeding before subscribing keeps User non-null from the start, since a null source
            // becomes an empty list.
            OnUserSync(this, new SyncEventArgs<User> { Items = ServerConnector.Instance.User });

            ServerConnector.Instance.OnUserSync += OnUserSync;

            ServerConnector.Instance.OnUserAdded += OnUserAdded;
            ServerConnector.Instance.OnUserEdited += OnUserEdited;
            ServerConnector.Instance.OnUserRemoved += OnUserRemoved;

            // Unlike the article and order lists, this one is emptied only on logout, not when the
            // user level changes.
            ServerConnector.Instance.LoginChanged += (o, args) =>
            {
                if (args.ConnectedUser == null) User = new ObservableCollection<User>();
            };
        }

        public ObservableCollection<User> User
        {
            get
            {
                return _User;
            }
            set
            {
                _User = value;
                OnPropertyChanged("User");
            }
        }

        private void OnUserRemoved(object sender, RemoveEventArgs<User> removeEventArgs)
        {
            if (removeEventArgs.Item != null)
            {
                var item = User.FirstOrDefault(x => x.Id.Equals(removeEventArgs.Item.Id));
                if (item != null)
                {
                    User.Remove(item);
                }
            }
        }

        private void OnUserEdited(object sender, EditEventArgs<User> editEventArgs)
        {
            if (editEventArgs.OldItem != null && editEventArgs.NewItem != null)
            {
                // Found by Id and replaced at the same index, so the row keeps its position.
                var oldItem = User.FirstOrDefault(x => x.Id.Equals(editEventArgs.OldItem.Id));
                if (oldItem != null)
                {
                    var index = User.IndexOf(oldItem);
                    User.Remove(oldItem);
                    User.Insert(index, editEventArgs.NewItem);
                }
            }
        }

        private void OnUserAdded(object sender, AddEventArgs<User> addEventArgs)
        {
            if (addEventArgs.Item != null)
            {
                User.Add(addEventArgs.Item);
            }
        }

        private void OnUserSync(object o, SyncEventArgs<User> syncEventArgs)
        {
            if (syncEventArgs.Items == null)
            {
                User = new ObservableCollection<User>();
                return;
            }
            User = new ObservableCollection<User>(syncEventArgs.Items);
        }

        #region EditUser

        private bool _ShowEditDialog;
        private User _EditUser;
        private ICommand _EditUserCommand;
        private ICommand _CancelCommand;
        private ICommand _CommitCommand;
        private ICommand _DeleteUserCommand;

        public bool ShowEditDialog
        {
            get { return _ShowEditDialog; }
            set
            {
                _ShowEditDialog = value;
                OnPropertyChanged("ShowEditDialog");
            }
        }

        public User EditUser
        {
            get
            {
                return _EditUser;
            }
            set
            {
                _EditUser = value;
                OnPropertyChanged("EditUser");
            }
        }


        public ICommand EditUserCommand => _EditUserCommand ??
                                           (_EditUserCommand =
                                               new RelayCommand<object>(ExecuteEditUserCommand));

        private void ExecuteEditUserCommand(object o)
        {
            var user = o as User;
            if (user == null)
            {
                EditUser = new User();
            }
            else
            {
                // A clone keeps dialog edits away from the listed user until the server reports
                // the change.
                EditUser = user.Clone() as User;
            }
            ShowEditDialog = true;
        }

        public ICommand CancelCommand =>
            _CancelCommand ?? (_CancelCommand = new RelayCommand<object>(ExecuteCancelCommand));

        private void ExecuteCancelCommand(object obj)
        {
            // Clearing the box on cancel keeps a typed password from carrying over into the next
            // edit.
            var box = obj as PasswordBox;
            box?.Clear();
            EditUser = null;
            ShowEditDialog = false;
        }

        public ICommand CommitCommand =>
            _CommitCommand ?? (_CommitCommand = new RelayCommand<object>(ExecuteCommitCommand));

        private async void ExecuteCommitCommand(object obj)
        {
            // A parameter that is not a PasswordBox makes commit do nothing, and the dialog stays
            // open.
            if (obj is PasswordBox passwordBox)
            {
                var pw = passwordBox.Password;
                // An empty box leaves EditUser.Password as it was cloned, so editing a user
                // without typing keeps the stored value. Any typed text is replaced by
                // Sha1.GetSha1Hash before it is sent.
                if (!string.IsNullOrEmpty(pw))
                {
                    EditUser.Password = Sha1.GetSha1Hash(pw);
                }
                // Id 0 marks a new user, which is created; any other Id is sent as an edit.
                if (EditUser.Id == 0)
                {
                    await ServerConnector.Instance.AdminCreateUser(EditUser);
                }
                else
                {
                    await ServerConnector.Instance.AdminEditUser(EditUser);
                }
                ShowEditDialog = false;
            }
        }

        #endregion
        public ICommand DeleteUserCommand =>
            _DeleteUserCommand ?? (_DeleteUserCommand = new RelayCommand<User>(ExecuteDeleteUserCommand, CanExecuteDeleteUserCommand));

        private bool CanExecuteDeleteUserCommand(User user)
        {
            // Always keeps at least one admin and at least one user. With admins A and B and user
            // C, deleting A is allowed because two admins remain in the count. With only admin A
            // and user C, deleting A is blocked while deleting C is allowed, since the total count
            // is 2.
            if (user != null && user.UserLevel >= UserLevel.Admin)
            {
                return User.Count(x => x.UserLevel >= UserLevel.Admin) > 1;
            }
            return User.Count > 1;
        }

        private async void ExecuteDeleteUserCommand(User user)
        {
            // On failure the message shows the user through its ToString text; on success the list
            // changes only through the remove event.
            var success = await ServerConnector.Instance.AdminDeleteUser(user);
            if (!success)
            {
                MessageBox.Show($"Der Benutzer {user} konnte nicht gelöscht werden.");
            }
        }
    }
}
