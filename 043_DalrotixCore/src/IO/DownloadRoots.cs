namespace Dalrotix.Core.IO;

/// <summary>
/// The directories a file may be downloaded from: the data directory, the configured audit data
/// directory (each audit's exports) and the temp directory (exports built on request).
/// </summary>
public static class DownloadRoots
{
    public static IEnumerable<string> For(IDataDirectories dataDirectories)
    {
        var auditDataDirectory = StaticServiceProvider.Common.SettingsHelper?.Settings?.AuditDataDirectory;

        return new[] { dataDirectories.DataDirectory, auditDataDirectory, dataDirectories.TempDirectory }
            .Where(root => !string.IsNullOrWhiteSpace(root));
    }
}
