/*
 * Contract for where the application keeps its files: a fixed bin directory, settable data,
 * archive, temp, logs and browser paths, and methods that create directories.
 */
namespace Dalrotix.Core.IO
{
    public interface IDataDirectories
    {
        /// <summary>
        /// The directory where dalrotix is running from.
        /// </summary>
        string ApplicationBinDirectory { get; }

        string DataDirectory { get; set; }

        string ArchiveDirectory { get; set; }

        string TempDirectory { get; set; }

        string LogsDirectory { get; set; }

        string BrowserDirectory { get; set; }

        void CreateDirectories();

        string InitDirectory(string directoryName);
    }
}
