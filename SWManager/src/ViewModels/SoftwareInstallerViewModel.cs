/*
 * Builds the list of software offered for installation, starting from what the registry reports as
 * installed and merging in the server connector's catalogue by name. The constructor loads the
 * registry list, applies the connector's current software through the sync handler, then
 * subscribes to add, edit, remove and sync events; on logout the list falls back to registry
 * entries only. The install directory falls back to a default that is written into the shared
 * settings on first read. InstallAll delegates to each entry's own install command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using Common;
using Common.Models;
using GalaSoft.MvvmLight.CommandWpf;
using ClientSettings;
using Helper;

namespace SWManager.ViewModels
{
    public class SoftwareInstallerViewModel : ViewModelBase
    {
        #region ctor

        public SoftwareInstallerViewModel()
        {
            Software = new ObservableCollection<Software>(RegistryHelper.GetInstalledSoftware());
            // Software is already set here, so the sync takes the merge path instead of replacing
            // the registry entries.
            OnSoftwareSync(this, new SyncEventArgs<Software>() { Items = ServerConnector.Instance.Software });

            //Subscribe
            ServerConnector.Instance.OnSoftwareSync += OnSoftwareSync;
            ServerConnector.Instance.OnSoftwareAdded += OnSoftwareAdded;
            ServerConnector.Instance.OnSoftwareEdited += OnSoftwareEdited;
            ServerConnector.Instance.OnSoftwareRemoved += OnSoftwareRemoved;
            // A null connected user means logout; rebuilding from the registry drops every server
            // entry.
            ServerConnector.Instance.LoginChanged += (o, args) =>
            {
                if (args.ConnectedUser == null)
                {
                    Software = new ObservableCollection<Software>(RegistryHelper.GetInstalledSoftware());
                }
            };
        }
        #endregion
        #region Properties
        private ObservableCollection<Software> _Software;
        
        public ObservableCollection<Software> Software
        {
            get { return _Software; }
            set
            {
                _Software = value;
                OnPropertyChanged("Software");
            }
        }

        /// <summary>
        /// A null or empty setting is filled on first read and stored, so later reads return that
        /// value; no change event is raised for it.
        /// </summary>
        public string InstallDirectory
        {
            get
            {
                string result = Settings.Instance.SoftwareSettingsViewModel.SoftwareInstallDirectory;

                if (!string.IsNullOrEmpty(result))
                    return result;

                // Administrators get the parent of the executable's folder, e.g.
                // X:\Tools\App\bin\App.exe gives X:\Tools\App; other users get a Software folder
                // under roaming application data. Path.Combine with one argument returns it
                // unchanged.
                Settings.Instance.SoftwareSettingsViewModel.SoftwareInstallDirectory = Helper.Helper.IsUserAdministrator() ? 
                                                            Path.Combine((Path.GetDirectoryName(Path.GetDirectoryName(Application.ExecutablePath)))) : 
                                                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Software");

                return Settings.Instance.SoftwareSettingsViewModel.SoftwareInstallDirectory;
            }
        
            set
            {
                Settings.Instance.SoftwareSettingsViewModel.SoftwareInstallDirectory = value;
                OnPropertyChanged("InstallDirectory");
            }
        }

        #endregion
        #region Commands

        private ICommand _InstallAllCommand;

        public ICommand InstallAllCommand
        {
            get { return _InstallAllCommand ?? (_InstallAllCommand = new RelayCommand<object>(ExecuteInstallAllCommand, CanExecuteInstallAllCommand)); }
        }

        private ICommand _SelectDirectoryCommand;

        public ICommand SelectDirectoryCommand
        {
            get { return _SelectDirectoryCommand ?? (_SelectDirectoryCommand = new RelayCommand<object>(ExecuteSelectDirectoryCommand, CanExecuteSelectDirectoryCommand)); }
        }
        #endregion
        #region Events

        private void OnSoftwareRemoved(object sender, RemoveEventArgs<Software> removeEventArgs)
        {
            if (removeEventArgs.Item != null)
            {
                // Entries are matched by Name with an exact, case-sensitive comparison, here and
                // in the other handlers.
                Software removedItem = Software.FirstOrDefault(x => x.Name.Equals(removeEventArgs.Item.Name));
                if (removedItem != null)
                    Software.Remove(removedItem);
            }
        }

        private void OnSoftwareEdited(object sender, EditEventArgs<Software> editEventArgs)
        {
            if (editEventArgs.OldItem != null && editEventArgs.NewItem != null)
            {
                Software editedItem = Software.FirstOrDefault(x => x.Name.Equals(editEventArgs.OldItem.Name));
                if (editedItem != null)
                {
                    // The replacement goes to the same index so the list order stays stable.
                    int index = Software.IndexOf(editedItem);
                    Software.Remove(editedItem);
                    Software.Insert(index, editEventArgs.NewItem);
                }
            }
        }

        private void OnSoftwareAdded(object sender, AddEventArgs<Software> addEventArgs)
        {
            if (addEventArgs.Item != null)
                Software.Add(addEventArgs.Item);
        }

        private void OnSoftwareSync(object sender, SyncEventArgs<Software> e)
        {
            // Without an existing list, the server items become the list as they are.
            if (Software == null)
            {
                Software = e.Items != null ? new ObservableCollection<Software>(e.Items) : new ObservableCollection<Software>();
                return;
            }

            // Merges by name in three passes: matching entries take server data, unknown server
            // entries are appended, and entries the server lacks are removed unless installed,
            // using a ToArray snapshot so removal doesn't disturb the enumeration; e.g. local A
            // (installed), B (uninstalled) with server A, C leaves A updated, C added, B removed.
            // A null list changes nothing.
            if (e.Items != null)
            {
                //Update new server list entries (detect version)
                foreach (Software software in e.Items.Where(x => Software.Select(y => y.Name).Contains(x.Name)))
                {
                    Software installed = Software.FirstOrDefault(x => x.Name.Equals(software.Name));
                    if (installed != null)
                    {
                        // Matching entries keep their local install state and take source, version
                        // and both sizes from the server entry.
                        installed.Source = software.Source;
                        installed.Version = software.Version;
                        installed.CompressedSize = software.CompressedSize;
                        installed.UnCompressedSize = software.UnCompressedSize;
                    }
                }

                //Add missing server list entries
                foreach (Software software in e.Items.Where(x => !Software.Select(y => y.Name).Contains(x.Name)))
                    Software.Add(software);

                //Remove missing softwares from list
                foreach (Software item in Software.Where(x => x.State != SoftwareState.Installed && !e.Items.Select(y => y.Name).Contains(x.Name)).ToArray())
                    Software.Remove(item);
            }
        }

        #endregion
        #region Command Methods

        //InstallAll
        private bool CanExecuteInstallAllCommand(object o)
        {
            // Enabled while any entry is new, uninstalled or has an update; the install loop uses
            // the same test.
            return Software.Any(x=> x.State==SoftwareState.None || x.State==SoftwareState.Uninstalled || x.UpdateAvailable);
        }

        private void ExecuteInstallAllCommand(object o)
        {
            if (Software.Any())
            {
                foreach (Software software in Software.Where(x => x.State == SoftwareState.None || x.State == SoftwareState.Uninstalled || x.UpdateAvailable))
                {
                    // Each entry installs through its own command with the parameter given here;
                    // that command's CanExecute is not consulted.
                    software.InstallCommand.Execute(o);
                }
            }
        }
        

        //Select Directory

        private bool CanExecuteSelectDirectoryCommand(object o)
        {
            return true;
        }

        private void ExecuteSelectDirectoryCommand(object o)
        {
            FolderBrowserDialog folderDialog = new FolderBrowserDialog();
            // Reading InstallDirectory here can create and store the default before the dialog
            // opens at it.
            folderDialog.SelectedPath = InstallDirectory;
            {
                if (folderDialog.ShowDialog() == DialogResult.OK)
                {
                    // Only OK writes the chosen path; cancelling keeps the current setting.
                    InstallDirectory = folderDialog.SelectedPath;
                }
            }
            folderDialog.Dispose();
        }

        #endregion
    }
}
