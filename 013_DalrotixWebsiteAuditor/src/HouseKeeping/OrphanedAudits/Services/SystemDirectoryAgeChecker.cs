/*
 * Reads a directory's last-write time in UTC from the file system, the value the cleaners compare
 * against their age threshold.
 */
namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Services;

using System;
using System.IO;


public sealed class SystemDirectoryAgeChecker : IDirectoryAgeChecker
{
    public DateTime GetLastWriteTimeUtc(string path)
    {
        return Directory.GetLastWriteTimeUtc(path);
    }
}
