/*
 * Builds the toast in code. A bold title and the text are stacked beside an optional 32 by 32
 * icon. A tool window is placed against the work area once its size is known, and a
 * DispatcherTimer closes it after Duration. Because it creates WPF elements and a DispatcherTimer,
 * it has to be called on a UI thread with a running dispatcher.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Common.Toasts
{
    /// <summary>
    /// Shows a small top-most window in the lower right corner of the screen that closes by itself.
    /// </summary>
    public static class Toaster
    {
        private static readonly TimeSpan Duration = TimeSpan.FromSeconds(5);

        public static void ShowToast(ToastContent content)
        {
            var text = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            text.Children.Add(new TextBlock { Text = content.Title, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(new TextBlock { Text = content.Text, TextWrapping = TextWrapping.Wrap });
            var panel = new DockPanel { Margin = new Thickness(10) };
            // Path.Combine returns content.Image unchanged when that path is already absolute; a
            // file that does not exist just leaves the icon out.
            var image = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, content.Image);
            if (File.Exists(image))
                panel.Children.Add(new Image { Source = new BitmapImage(new Uri(image)), Width = 32, Height = 32 });
            panel.Children.Add(text);

            // ShowActivated false keeps the keyboard focus where the user is working.
            var window = new Window
            {
                Content = panel,
                Width = 300,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true
            };
            // Placement waits for Loaded because ActualWidth and ActualHeight are only known after
            // layout, and with SizeToContent the height depends on how the text wraps.
            window.Loaded += (sender, args) =>
            {
                window.Left = SystemParameters.WorkArea.Right - window.ActualWidth;
                window.Top = SystemParameters.WorkArea.Bottom - window.ActualHeight;
            };
            var timer = new DispatcherTimer { Interval = Duration };
            // The timer stops on its first tick, so Close runs only once.
            timer.Tick += (sender, args) =>
            {
                timer.Stop();
                window.Close();
            };
            // Show rather than ShowDialog, so the call returns at once; several toasts can be open
            // together, all in the same corner.
            window.Show();
            timer.Start();
        }
    }
}
