/*
 * Passes straight to Directory.Delete, which throws for a non-empty folder unless recursive is
 * true.
 */
using System.IO;

namespace Helper
{
    public static class DirectoryHelper
    {
        public static void DeleteDirectory(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }
    }
}
