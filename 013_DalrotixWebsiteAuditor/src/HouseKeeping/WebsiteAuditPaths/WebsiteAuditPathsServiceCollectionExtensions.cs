/*
 * Registers the settings-backed audit data directory provider and the path repairer with scoped
 * lifetime, so each dependency injection scope gets its own instances.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Services;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths;

public static class WebsiteAuditPathsServiceCollectionExtensions
{
  internal static void AddWebsiteAuditPathsServices(this IServiceCollection services)
  {
    services.AddScoped<IAuditDataDirectoryProvider, SettingsAuditDataDirectoryProvider>();
    services.AddScoped<IWebsiteAuditPathRepairer, WebsiteAuditPathRepairer>();
  }
}
