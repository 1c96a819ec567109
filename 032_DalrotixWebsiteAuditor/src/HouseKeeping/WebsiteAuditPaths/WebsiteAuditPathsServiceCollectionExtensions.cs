/*
 * Registers the scoped services the path repair job depends on: a settings-backed directory
 * provider and the repairer, each created once per dependency-injection scope.
 */
using Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths;

public static class WebsiteAuditPathsServiceCollectionExtensions
{
	internal static void AddWebsiteAuditPathsServices(this IServiceCollection services)
	{
		services.AddScoped<IAuditDataDirectoryProvider, SettingsAuditDataDirectoryProvider>();
		services.AddScoped<IWebsiteAuditPathRepairer, WebsiteAuditPathRepairer>();
	}
}
