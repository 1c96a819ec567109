/*
 * Supplies the audit data directory through an interface, implemented here by reading the shared
 * static settings.
 */
using Dalrotix.Core.StaticServiceProvider.Common;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Services;

public interface IAuditDataDirectoryProvider
{
  string GetConfiguredAuditDataDirectory();
}

public sealed class SettingsAuditDataDirectoryProvider : IAuditDataDirectoryProvider
{
  /// <summary>
  /// Nothing is cached here; settings are read again on each call.
  /// </summary>
  public string GetConfiguredAuditDataDirectory() => SettingsHelper.Settings.AuditDataDirectory;
}
