namespace Dalrotix.Core.IO;

/// <summary>
/// The data directories used by the application.
/// </summary>
public interface IDataDirectories
{
    string ApplicationBinDirectory { get; }

    /// <summary>
    /// Settable so a host can point the data folder elsewhere; other paths are not derived from it
    /// here, so each must be set on its own.
    /// </summary>
    string DataDirectory { get; set; }

    string ArchiveDirectory { get; set; }

    string TempDirectory { get; set; }

    string LogsDirectory { get; set; }

    string BrowserDirectory { get; set; }

    void CreateDirectories();
}
