/*
 * Opens the settings view as a modal dialog owned by the main window, each time with a new
 * SettingsViewModel as its data context.
 */
using System.Windows;
using SWManager.ViewModels;
using SWManager.Views;

namespace SWManager.Controls
{
    /// <summary>
    /// The settings in a window of their own.
    /// </summary>
    public class SettingsWindow : Window
    {
        public static void ShowSettings()
        {
            // ShowDialog blocks the caller until the window is closed.
            new SettingsWindow
            {
                Title = "Einstellungen",
                Content = new SettingsView(),
                DataContext = new SettingsViewModel(),
                Owner = Application.Current.MainWindow,
                Width = 700,
                Height = 600
            }.ShowDialog();
        }
    }
}
