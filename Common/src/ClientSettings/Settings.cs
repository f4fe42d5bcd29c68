using System;
using System.IO;
using Newtonsoft.Json;

namespace ClientSettings
{
    /// <summary>
    /// The client's settings, kept in one file under the user's application data and saved by
    /// every setter of the three view models.
    /// </summary>
    public class Settings
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SWManager", "Settings.json");

        private static Settings _Instance;

        public static Settings Instance
        {
            get { return _Instance ?? (_Instance = Load()); }
        }

        public PaletteSelectorViewModel PaletteSelectorViewModel { get; } = new PaletteSelectorViewModel();
        public SoftwareSettingsViewModel SoftwareSettingsViewModel { get; } = new SoftwareSettingsViewModel();
        public ConnectionSettingsViewModel ConnectionSettingsViewModel { get; } = new ConnectionSettingsViewModel();

        private static Settings Load()
        {
            var settings = new Settings();
            if (File.Exists(FilePath))
                JsonConvert.PopulateObject(File.ReadAllText(FilePath), settings);
            return settings;
        }

        /// <summary>
        /// Writes the settings to their file; nothing while they are being read.
        /// </summary>
        public static void Save()
        {
            if (_Instance == null)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(_Instance, Formatting.Indented));
        }
    }
}
