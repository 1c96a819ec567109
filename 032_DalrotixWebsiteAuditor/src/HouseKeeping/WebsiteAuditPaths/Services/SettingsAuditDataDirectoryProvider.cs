/*
 * Returns the audit data directory straight from the static settings, passing a null value through
 * unchanged.
 */
namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Services;

public sealed class SettingsAuditDataDirectoryProvider : IAuditDataDirectoryProvider
{
	public string? GetConfiguredAuditDataDirectory()
	{
		return Dalrotix.Core.StaticServiceProvider.Common.SettingsHelper.Settings.AuditDataDirectory;
	}
}
