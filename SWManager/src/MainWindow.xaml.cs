/*
 * Defines the event-argument types that carry sync, add, remove, edit, order, login,
 * connection-state, console-output and feature-toggle payloads, along with the main window. The
 * window's constructor builds the XAML tree, binds it to a new MainWindowViewModel and then
 * applies the accent and primary colours saved in the client settings.
 */
using System;
using System.Linq;
using Common.Models;
using MahApps.Metro.Controls;
using MaterialDesignThemes.Wpf;
using Microsoft.AspNet.SignalR.Client;
using ClientSettings;

namespace SWManager
{
    public class SyncEventArgs<T> : EventArgs
    {
        public System.Collections.Generic.IEnumerable<T> Items { get; set; }
    }

    public class AddEventArgs<T> : EventArgs
    {
        public T Item { get; set; }
    }

    public class RemoveEventArgs<T> : EventArgs
    {
        public T Item { get; set; }
    }

    public class EditEventArgs<T> : EventArgs
    {
        public T OldItem { get; set; }
        public T NewItem { get; set; }
    }

    public class SyncOrderEventArgs : EventArgs
    {
        public Order Order { get; set; }
    }

    public class EditOrderEventArgs : EventArgs
    {
        public Order OldOrder { get; set; }
        public Order NewOrder { get; set; }
    }

    public class LoginChangedEventArgs : EventArgs
    {
        public User ConnectedUser { get; set; }
    }

    public class StateChangeEventArgs : EventArgs
    {
        public StateChange StateChange { get; set; }
    }

    public class ConsoleEventArgs : EventArgs
    {
        public string Output { get; set; }
    }

    public class FeatureChangedEventArgs : EventArgs
    {
        public Feature Feature { get; set; }
        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        private readonly MainWindowViewModel _MainWindowViewModel;
        private System.Windows.ResourceDictionary _MaterialDesignThemeDictionary;
        
        /// <summary>
        /// Default constructor.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            _MainWindowViewModel = new MainWindowViewModel();
            // The DataContext is set before the theme is applied, so the bindings already point at
            // the view model when the colours change.
            DataContext = _MainWindowViewModel;

            SetupMaterialDesignTheme();
        }

        private void SetupMaterialDesignTheme()
        {
            _MaterialDesignThemeDictionary = new System.Windows.ResourceDictionary();
            _MaterialDesignThemeDictionary.Source = new Uri("pack://application:,,,/MaterialDesignThemes.MahApps;component/Themes/MaterialDesignTheme.MahApps.Dialogs.xaml");

            // The swatches are copied into an array once, so both name lookups below search the
            // same snapshot.
            var swatches = ClientSettings.Settings.Instance.PaletteSelectorViewModel.Swatches.ToArray();

            // The first swatch whose Name equals the saved accent colour name is used. If two
            // swatches share a name, the later one is ignored.
            var accentSwatch = swatches.FirstOrDefault(x =>
                x.Name.Equals(ClientSettings.Settings.Instance.PaletteSelectorViewModel.ThemeAccentColor));
            var primarySwatch = swatches.FirstOrDefault(x =>
                x.Name.Equals(ClientSettings.Settings.Instance.PaletteSelectorViewModel.ThemePrimaryColor));
            // A colour name with no matching swatch gives null, and that colour is then left as it
            // is rather than replaced.
            if (accentSwatch != null)
                new PaletteHelper().ReplaceAccentColor(accentSwatch);
            if (primarySwatch != null)
                new PaletteHelper().ReplacePrimaryColor(primarySwatch);
        }
    }
}
