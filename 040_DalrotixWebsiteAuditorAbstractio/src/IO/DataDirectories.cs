namespace Dalrotix.WebsiteAuditor.Abstractions.IO;

using Dalrotix.Core.IO;
using Dalrotix.Common.IO;
using System.IO;

/// <summary>
/// Represents a collection of important data directories for the Dalrotix application.
/// </summary>
public abstract class DataDirectories : IDataDirectories
{
    public const string BrowsersDirectoryName = "Browsers";
    public const string TempDirectoryName = "Temp";
    public const string LogsDirectoryName = "Logs";
    public const string DalrotixFolderName = "Dalrotix";
    public const string DalrotixDataFolderName = "DalrotixData";

    /// <summary>
    /// The executable directory of Dalrotix.exe.
    /// </summary>
    public string ApplicationBinDirectory { get { return AppDomain.CurrentDomain.BaseDirectory; } }

    /// <summary>
    /// The primary directory for data storage and retrieval.
    /// </summary>
    public string DataDirectory { get; set; }

    /// <summary>
    /// The directory used for archiving data.
    /// </summary>
    public string ArchiveDirectory { get; set; }

    /// <summary>
    /// The temporary directory to which Dalrotix saves all temporary data.
    /// </summary>
    public string TempDirectory { get; set; }

    /// <summary>
    /// The directory for storing log files.
    /// </summary>
    public string LogsDirectory { get; set; }

    /// <summary>
    /// The directory for browser-related data, such as chromium files.
    /// </summary>
    public string BrowserDirectory { get; set; }

    /// <summary>
    /// The directory for caching data. Prefer using method InitDirectory
    /// </summary>
    public string CacheDirectory { get; set; }

    /// <summary>
    /// Creates the given directory inside the data directory.
    /// </summary>
    /// <param name="directoryName">The directory which will be used for caching</param>
    /// <returns>The full path of the directory</returns>
    public string InitDirectory(string directoryName)
    {
        // Path.Combine returns directoryName unchanged when it is rooted, so an absolute name
        // escapes DataDirectory.
        var cachePath = Path.Combine(DataDirectory, directoryName);

        // Creation runs before the path is returned, so callers get a folder that already exists.
        DirectoryManager.CreateDirectory(cachePath, null);

        return cachePath;
    }

    public abstract void CreateDirectories();

    /// <summary>
    /// Default drive external data directory.
    /// </summary>
    /// <returns>User external data directory if exists, otherwise null</returns>
    public static string? DriveAuditDataDirectory()
    {
        // Only a fixed D: drive on Windows counts; removable or network drives with that letter
        // yield null.
        if (!OperatingSystem.IsWindows() || !DoesDriveExists(@"D:\"))
        {
            return null;
        }

        // Candidates are tried in a fixed order and the first that exists without the database
        // file wins.
        var externalDirectoryPath = @"D:\Dalrotix";
        // A folder that holds the database file is skipped, so a live data folder is never offered
        // as the external one.
        if (
            Directory.Exists(externalDirectoryPath) &&
            !DoesDirectoryContainDalrotixDatabase(externalDirectoryPath)
        )
        {
            return externalDirectoryPath;
        }

        externalDirectoryPath = @"D:\Dalrotix Data";
        if (
            Directory.Exists(externalDirectoryPath) &&
            !DoesDirectoryContainDalrotixDatabase(externalDirectoryPath)
        )
        {
            return externalDirectoryPath;
        }

        externalDirectoryPath = @"D:\DalrotixData";
        if (
            Directory.Exists(externalDirectoryPath) &&
            !DoesDirectoryContainDalrotixDatabase(externalDirectoryPath)
        )
        {
            return externalDirectoryPath;
        }

        // Null when no candidate qualifies, including when all three exist but each holds the
        // database file.
        return null;
    }

    public static bool DoesDirectoryContainDalrotixDatabase(string directoryPath)
    {
        var fileName = "Dalrotix.sb";

        // Only the presence of the file is checked, not its contents.
        return File.Exists(Path.Combine(directoryPath, fileName));
    }

    public static bool DoesDriveExists(string driveLetterWithColonAndSlash)
    {
        // Drive names compare exactly, so the argument must match the form "D:\" including the
        // trailing slash.
        return DriveInfo
            .GetDrives()
            .Any(d => d.Name == driveLetterWithColonAndSlash && d.DriveType == DriveType.Fixed);
    }
}
