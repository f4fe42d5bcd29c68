using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Threading;

namespace SWManager
{
    /// <summary>
    /// The start: a small window shows the start-up progress while the server connector signs in
    /// with the saved credentials, then the main window opens.
    /// </summary>
    public partial class App : Application
    {
        private async void OnStartup(object sender, StartupEventArgs e)
        {
            DispatcherHelper.Initialize();

            var progress = new TextBlock { Margin = new Thickness(20), Text = "SWManager" };
            var startWindow = new Window
            {
                Content = progress,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 300,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            ServerConnector.Instance.OnStartUpProgressChanged += (o, args) =>
                Helper.Helper.RunOnUiThread(this, () => progress.Text = (string)args.UserState, DispatcherPriority.Normal);
            startWindow.Show();

            await ServerConnector.Instance.Init();

            MainWindow = new MainWindow();
            MainWindow.Show();
            startWindow.Close();
        }
    }
}
