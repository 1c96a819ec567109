/*
 * Abstracts reading a path's last write time, expressed in UTC.
 */
namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Services;

public interface IDirectoryAgeChecker
{
    DateTime GetLastWriteTimeUtc(string path);
}
