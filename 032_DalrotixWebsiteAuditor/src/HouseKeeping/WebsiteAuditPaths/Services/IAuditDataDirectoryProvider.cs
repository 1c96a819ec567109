/*
 * Returns the configured audit data directory as a string, with no arguments.
 */
namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Services;

public interface IAuditDataDirectoryProvider
{
    string GetConfiguredAuditDataDirectory();
}
