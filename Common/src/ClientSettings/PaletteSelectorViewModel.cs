/*
 * Offers the Material Design swatches. The two commands hand the chosen swatch to PaletteHelper
 * and then store its name in ThemePrimaryColor or ThemeAccentColor, whose setters raise the change
 * and call Settings.Save. The swatch list and the commands carry JsonIgnore, so when
 * Newtonsoft.Json serializes this object it writes only the two colour names.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Common;
using GalaSoft.MvvmLight.CommandWpf;
using MaterialDesignColors;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;

namespace ClientSettings
{
    /// <summary>
    /// Applies a chosen swatch as the primary or accent colour and keeps its name, which the main
    /// window applies again at start.
    /// </summary>
    public class PaletteSelectorViewModel : ViewModelBase
    {
        /// <summary>
        /// Only the swatch name is kept here, not its colours.
        /// </summary>
        private string _ThemePrimaryColor;
        private string _ThemeAccentColor;
        private ICommand _ApplyPrimaryCommand;
        private ICommand _ApplyAccentCommand;

        /// <summary>
        /// Filled once per instance, when the object is constructed.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<Swatch> Swatches { get; } = new SwatchesProvider().Swatches;

        public string ThemePrimaryColor
        {
            get { return _ThemePrimaryColor; }
            set
            {
                _ThemePrimaryColor = value;
                OnPropertyChanged(nameof(ThemePrimaryColor));
                Settings.Save();
            }
        }

        public string ThemeAccentColor
        {
            get { return _ThemeAccentColor; }
            set
            {
                _ThemeAccentColor = value;
                OnPropertyChanged(nameof(ThemeAccentColor));
                Settings.Save();
            }
        }

        /// <summary>
        /// Both commands are created on the first read and reused after that, so bindings always
        /// get the same instance.
        /// </summary>
        [JsonIgnore]
        public ICommand ApplyPrimaryCommand => _ApplyPrimaryCommand ?? (_ApplyPrimaryCommand = new RelayCommand<Swatch>(ExecuteApplyPrimaryCommand));

        [JsonIgnore]
        public ICommand ApplyAccentCommand => _ApplyAccentCommand ?? (_ApplyAccentCommand = new RelayCommand<Swatch>(ExecuteApplyAccentCommand));

        private void ExecuteApplyPrimaryCommand(Swatch swatch)
        {
            // The palette changes before the name is stored, so if ReplacePrimaryColor throws, the
            // saved name stays as it was.
            new PaletteHelper().ReplacePrimaryColor(swatch);
            // Assigning through the property rather than the field is what raises the change and
            // saves.
            ThemePrimaryColor = swatch.Name;
        }

        private void ExecuteApplyAccentCommand(Swatch swatch)
        {
            // Same order as for the primary colour: apply first, then store the name.
            new PaletteHelper().ReplaceAccentColor(swatch);
            ThemeAccentColor = swatch.Name;
        }
    }
}
