using System.Collections.Generic;
using Common.Models;
using Microsoft.Win32;

namespace Helper
{
    /// <summary>
    /// Reads and writes the values of one key under the current user's key for this program: a
    /// key per installed software, and the Client key.
    /// </summary>
    public class RegistryHelper
    {
        public const string Client = "Client";
        public const string UserName = "UserName";
        private const string ProgramKey = @"Software\SWManager";

        private readonly string _KeyPath;

        public RegistryHelper(string name)
        {
            _KeyPath = ProgramKey + @"\" + name;
        }

        public string Read(string valueName)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(_KeyPath))
            {
                return key?.GetValue(valueName) as string;
            }
        }

        public void Write(string valueName, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(_KeyPath))
            {
                key.SetValue(valueName, value ?? string.Empty);
            }
        }

        /// <summary>
        /// Deletes the named value of this key.
        /// </summary>
        public void DeleteKey(string valueName)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(_KeyPath, true))
            {
                key?.DeleteValue(valueName, false);
            }
        }

        /// <summary>
        /// Deletes this key with all its values.
        /// </summary>
        public void DeleteSoftware()
        {
            Registry.CurrentUser.DeleteSubKeyTree(_KeyPath, false);
        }

        /// <summary>
        /// The software whose key holds a version, as installed here.
        /// </summary>
        public static IEnumerable<Software> GetInstalledSoftware()
        {
            var software = new List<Software>();
            using (var key = Registry.CurrentUser.CreateSubKey(ProgramKey))
            {
                foreach (var name in key.GetSubKeyNames())
                {
                    var helper = new RegistryHelper(name);
                    var version = helper.Read(Software.RegVersion);
                    if (!string.IsNullOrEmpty(version))
                        software.Add(new Software { Name = name, InstalledVersion = version, InstalledDirectory = helper.Read(Software.RegDirectory) });
                }
            }
            return software;
        }
    }
}
