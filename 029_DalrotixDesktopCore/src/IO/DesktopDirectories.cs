using Dalrotix.Common.IO;
using Dalrotix.WebsiteAuditor.Abstractions.IO;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Desktop.Core.IO;

/// <summary>
/// The desktop's data folders: the per-OS data directory that
/// <see cref="DesktopDataDirectoryResolver"/> picks, with the archive, temp, logs, browsers and
/// cache folders inside it.
/// </summary>
public sealed class DesktopDirectories : DataDirectories
{
    private readonly ILogger _logger;

    public DesktopDirectories(ILogger logger)
    {
        _logger = logger;
    }

    public override void CreateDirectories()
    {
        DataDirectory = DesktopDataDirectoryResolver.ResolveDataDirectory(_logger);
        ArchiveDirectory = InitDirectory("Archive");
        TempDirectory = InitDirectory(TempDirectoryName);
        LogsDirectory = InitDirectory(LogsDirectoryName);
        BrowserDirectory = InitDirectory(BrowsersDirectoryName);
        CacheDirectory = InitDirectory("Cache");
    }
}
