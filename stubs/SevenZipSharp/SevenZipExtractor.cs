// Stand-in for SevenZipSharp (not served here): the extractor that Software uses, with the work
// handed on to SharpCompress, which reads .7z and .zip archives without a native 7z library.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Crypto;

namespace SevenZip
{
    public class SevenZipBase
    {
        /// <summary>
        /// SharpCompress needs no native library, so the path is not used.
        /// </summary>
        public static void SetLibraryPath(string libraryPath)
        {
        }
    }

    public class ProgressEventArgs : EventArgs
    {
        public int PercentDone { get; set; }
        public bool Cancel { get; set; }
    }

    public struct ArchiveFileInfo
    {
        public string FileName { get; set; }
    }

    public class FileInfoEventArgs : EventArgs
    {
        public ArchiveFileInfo FileInfo { get; set; }
        public bool Cancel { get; set; }
    }

    public class SevenZipExtractor : SevenZipBase
    {
        private readonly string _ArchiveFile;

        public SevenZipExtractor(string archiveFile)
        {
            _ArchiveFile = archiveFile;
        }

        public event EventHandler<ProgressEventArgs> Extracting;
        public event EventHandler<FileInfoEventArgs> FileExtractionStarted;
        public event EventHandler<EventArgs> ExtractionFinished;

        /// <summary>
        /// Reads every entry of the archive; false when the archive cannot be read or an entry's
        /// data does not give the CRC that the archive holds for it (0 where it holds none).
        /// </summary>
        public bool Check()
        {
            try
            {
                using (var archive = ArchiveFactory.Open(_ArchiveFile))
                {
                    foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
                    {
                        var crc = new Crc32Stream(Stream.Null);
                        entry.WriteTo(crc);
                        if (entry.Crc != 0 && entry.Crc != crc.Crc)
                            return false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Extracts on a background thread; ExtractionFinished is raised when it ends, also after a
        /// cancel or an error.
        /// </summary>
        public void BeginExtractArchive(string directory)
        {
            Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(directory);
                    using (var archive = ArchiveFactory.Open(_ArchiveFile))
                    {
                        var entries = archive.Entries.Where(e => !e.IsDirectory).ToArray();
                        for (var i = 0; i < entries.Length; i++)
                        {
                            var started = new FileInfoEventArgs { FileInfo = new ArchiveFileInfo { FileName = entries[i].Key } };
                            FileExtractionStarted?.Invoke(this, started);
                            if (started.Cancel)
                                return;
                            entries[i].WriteToDirectory(directory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                            var progress = new ProgressEventArgs { PercentDone = (i + 1) * 100 / entries.Length };
                            Extracting?.Invoke(this, progress);
                            if (progress.Cancel)
                                return;
                        }
                    }
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception);
                }
                finally
                {
                    ExtractionFinished?.Invoke(this, EventArgs.Empty);
                }
            });
        }
    }
}
