using Serilog;
using Dalrotix.Common.IO;

namespace Dalrotix.Core.IO;

/// <summary>
/// Best-effort removal of a temporary or superseded folder: a failure is logged, never thrown, so
/// the job that cleans up after itself still finishes.
/// </summary>
public static class FolderCleanup
{
    /// <param name="path">The folder to delete with everything in it; a missing folder is fine.</param>
    /// <param name="context">Names the caller in the log line.</param>
    /// <param name="isCloud">On the cloud a folder left behind fills shared storage, so it is logged as an error; on a desktop as a warning.</param>
    public static bool TryDelete(string path, string context, bool isCloud, ILogger logger)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        try
        {
            DirectoryManager.DeleteDirectory(path, logger);
            return true;
        }
        catch (Exception ex)
        {
            logger?.Write(isCloud ? Serilog.Events.LogEventLevel.Error : Serilog.Events.LogEventLevel.Warning,
                ex, "[FolderCleanup] {Context}: could not delete {Path}", context, path);
            return false;
        }
    }
}
