/*
 * Contract returning the configured audit data directory as a string.
 */
namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Services;

public interface IAuditDataDirectoryProvider
{
    string GetConfiguredAuditDataDirectory();
}
