/*
 * Gathers the settings view models for one screen: three are the shared instances held by the
 * Settings singleton, so edits here reach every other reader of them, while the profile view model
 * is created anew for each instance.
 */
using SWManager.ViewModels.Setting;
using ClientSettings;
using Common;

namespace SWManager.ViewModels
{
    public class SettingsViewModel : ViewModelBase
    {


        public SettingsViewModel()
        {
            PaletteSelectorViewModel = Settings.Instance.PaletteSelectorViewModel;
            SoftwareSettingsViewModel = Settings.Instance.SoftwareSettingsViewModel;
            ConnectionSettingsViewModel = Settings.Instance.ConnectionSettingsViewModel;
            ProfileSettingsViewModel = new ProfileSettingsViewModel();
        }

        public Settings Settings => Settings.Instance;

        public PaletteSelectorViewModel PaletteSelectorViewModel { get; set; }

        public SoftwareSettingsViewModel SoftwareSettingsViewModel { get; set; }

        public ConnectionSettingsViewModel ConnectionSettingsViewModel { get; set; }

        public ProfileSettingsViewModel ProfileSettingsViewModel { get; set; }
    }
}
