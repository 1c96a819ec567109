using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Core.Archive;
using Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion;

/// <summary>
/// Service-collection extensions for the audit and crawl deletion pipeline.
/// </summary>
public static class DeletionServiceCollectionExtensions
{
    /// <summary>
    /// Registers the deletion pipeline. Every service is scoped, so each scope gets its own
    /// processor sharing that scope's session.
    /// </summary>
    public static void AddAuditDeletion(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Legacy AWS archive deleter.
        services.AddScoped<ILegacyAwsArchiveDeleter, LegacyAwsArchiveDeleter>();

        // Services for the audit and crawl deletion pipeline.
        services.AddScoped<ICrawlResourceDeleter, CrawlResourceDeleter>();
        services.AddScoped<IAuditResourceDeleter, AuditResourceDeleter>();
        services.AddScoped<IAuditMarker, AuditMarker>();
        services.AddScoped<IAuditDeletionProcessor, AuditDeletionProcessor>();
    }
}
