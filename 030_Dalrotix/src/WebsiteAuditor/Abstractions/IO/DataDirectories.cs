/*
 * Provides the shared base for IDataDirectories. Subclasses fill in the path properties through
 * CreateDirectories. InitDirectory creates child folders under DataDirectory. Static helpers check
 * drive D: on Windows for an existing folder that can hold audit data.
 */
using Dalrotix.Core.IO;
using Dalrotix.Common.IO;

namespace Dalrotix.WebsiteAuditor.Abstractions.IO
{
    public abstract class DataDirectories : IDataDirectories
    {
        /// <summary>
        /// Read once when the instance is created, from the running application domain's base
        /// directory.
        /// </summary>
        public string ApplicationBinDirectory { get; } = AppDomain.CurrentDomain.BaseDirectory;
        public const string BrowsersDirectoryName = "Browsers";
        public const string TempDirectoryName = "Temp";
        public const string LogsDirectoryName = "Logs";
        public const string DalrotixFolderName = "Dalrotix";
        public const string DalrotixDataFolderName = "DalrotixData";

        public string DataDirectory { get; set; }
        public string ArchiveDirectory { get; set; }
        public string TempDirectory { get; set; }
        public string LogsDirectory { get; set; }
        public string BrowserDirectory { get; set; }
        /// <summary>
        /// Not part of IDataDirectories, so callers reach it only through this type.
        /// </summary>
        public string CacheDirectory { get; set; }

        /// <summary>
        /// Initialize a directory as a child of the root Dalrotix data directory.
        /// </summary>
        /// <param name="directoryName">The name of the directory.</param>
        /// <returns>The full name of the directory.</returns>
        public string InitDirectory(string directoryName)
        {
            // DataDirectory must be set before this call, because Path.Combine throws on a null
            // path.
            var path = Path.Combine(DataDirectory, directoryName);
            DirectoryManager.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Windows only. Returns the first existing folder on fixed drive D: that has no
        /// Dalrotix.sb file, checked in the listed order; otherwise null.
        /// </summary>
        public static string? DriveAuditDataDirectory()
        {
            if (OperatingSystem.IsWindows())
            {
                // Checking the drive first keeps the Directory.Exists checks away from drives that
                // are missing or not fixed.
                if (DoesDriveExists("D:\\"))
                {
                    var directory = "D:\\Dalrotix";
                    if (Directory.Exists(directory) && !DoesDirectoryContainDalrotixDatabase(directory))
                    {
                        return directory;
                    }
                    directory = "D:\\Dalrotix Data";
                    if (Directory.Exists(directory) && !DoesDirectoryContainDalrotixDatabase(directory))
                    {
                        return directory;
                    }
                    directory = "D:\\DalrotixData";
                    if (Directory.Exists(directory) && !DoesDirectoryContainDalrotixDatabase(directory))
                    {
                        return directory;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only checks that the file exists in that exact folder, not in subfolders.
        /// </summary>
        public static bool DoesDirectoryContainDalrotixDatabase(string directoryPath)
        {
            return File.Exists(Path.Combine(directoryPath, "Dalrotix.sb"));
        }

        public static bool DoesDriveExists(string driveLetterWithColonAndSlash)
        {
            // Names are compared exactly, so the argument must match DriveInfo.Name, for example
            // "D:\\"; removable, network and optical drives never count.
            return DriveInfo.GetDrives().Any(d => d.Name == driveLetterWithColonAndSlash && d.DriveType == DriveType.Fixed);
        }

        /// <summary>
        /// Each subclass decides which directories exist and where they are created.
        /// </summary>
        public abstract void CreateDirectories();
    }
}
