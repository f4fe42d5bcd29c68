/*
 * Keeps the download and install options: how many downloads run at once, the install folder and
 * the name of a custom install script. Each setter raises the property change and calls
 * Settings.Save, even when the value is unchanged.
 */
using Common;

namespace ClientSettings
{
    public class SoftwareSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// This default is used until an assignment replaces it.
        /// </summary>
        private int _NumOfParallelDownloads = 2;
        /// <summary>
        /// Null until assigned; no default folder is set here.
        /// </summary>
        private string _SoftwareInstallDirectory;
        private string _CustomInstallFile = "CustomInstall.bat";

        public int NumOfParallelDownloads
        {
            get { return _NumOfParallelDownloads; }
            set
            {
                _NumOfParallelDownloads = value;
                OnPropertyChanged(nameof(NumOfParallelDownloads));
                Settings.Save();
            }
        }

        public string SoftwareInstallDirectory
        {
            get { return _SoftwareInstallDirectory; }
            set
            {
                _SoftwareInstallDirectory = value;
                OnPropertyChanged(nameof(SoftwareInstallDirectory));
                Settings.Save();
            }
        }

        /// <summary>
        /// The script that an install runs from the software's folder when the archive holds it.
        /// </summary>
        public string CustomInstallFile
        {
            get { return _CustomInstallFile; }
            set
            {
                _CustomInstallFile = value;
                OnPropertyChanged(nameof(CustomInstallFile));
                Settings.Save();
            }
        }
    }
}
