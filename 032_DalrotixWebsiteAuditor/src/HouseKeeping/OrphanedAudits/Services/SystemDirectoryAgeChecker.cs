/*
 * Reads a directory's last write time in UTC straight from the file system.
 */
namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Services;

public sealed class SystemDirectoryAgeChecker : IDirectoryAgeChecker
{
    public DateTime GetLastWriteTimeUtc(string path)
    {
        return Directory.GetLastWriteTimeUtc(path);
    }
}
