/*
 * Collects console lines pushed by the connector into ConsoleContent.ConsoleOutput for display,
 * and offers a command that asks the connector to reload the software list.
 */
using System.Windows.Input;
using Common;
using Common.Controls;
using GalaSoft.MvvmLight.CommandWpf;

namespace SWManager.ViewModels.Admin
{
    public class ServerConsoleViewModel : ViewModelBase
    {
        public ConsoleContent ConsoleContent { get; set; }

        public ServerConsoleViewModel()
        {
            ConsoleContent = new ConsoleContent();
            // Each event appends exactly one line; nothing here trims the output, so it grows for
            // the lifetime of the view model.
            ServerConnector.Instance.ConsoleWriteLine += (sender, args) =>
            {
                ConsoleContent.ConsoleOutput.Add(args.Output);
            };
        }

        private ICommand _SyncSoftwareCommand;

        public ICommand SyncSoftwareCommand => _SyncSoftwareCommand ??
                                               (_SyncSoftwareCommand = new RelayCommand<object>(
                                                   ExecuteSyncSoftwareCommand));

        private void ExecuteSyncSoftwareCommand(object obj)
        {
            ServerConnector.Instance.ReloadSoftware();
        }
    }
}
