/*
 * Registers the deletion services with the dependency injection container, each as a scoped
 * implementation of its interface.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Core.Archive;
using Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion;

public static class DeletionServiceCollectionExtensions
{
    public static void AddAuditDeletion(this IServiceCollection services)
    {
        // A null collection throws before anything is registered.
        ArgumentNullException.ThrowIfNull(services);

        services.AddScoped<ILegacyAwsArchiveDeleter, LegacyAwsArchiveDeleter>();
        services.AddScoped<ICrawlResourceDeleter, CrawlResourceDeleter>();
        services.AddScoped<IAuditResourceDeleter, AuditResourceDeleter>();
        services.AddScoped<IAuditMarker, AuditMarker>();
        services.AddScoped<IAuditDeletionProcessor, AuditDeletionProcessor>();
    }
}
