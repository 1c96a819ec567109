/*
 * Maps each service interface of the API core to its implementation in the dependency injection
 * container, then adds validators found by scanning an assembly, and hands back the same
 * collection.
 */
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Api.Core.Audits;
using Dalrotix.Api.Core.History;
using Dalrotix.Api.Core.Hints;
using Dalrotix.Api.Core.Insights;
using Dalrotix.Api.Core.LostAndFound;
using Dalrotix.Api.Core.Projects;
using Dalrotix.Api.Core.Reports;
using Dalrotix.Api.Core.Schedules;
using Dalrotix.Api.Core.Urls;

namespace Dalrotix.Api.Core;

/// <summary>
/// Registers all application services (query services, command services, CRUD services) and FluentValidation validators.
/// Stateless per-action services are registered as <see cref="ServiceLifetime.Scoped"/>.
/// </summary>
public static class ApiCoreServiceCollectionExtensions
{
    public static IServiceCollection AddDalrotixApiCore(this IServiceCollection services)
    {
        // Fails fast with ArgumentNullException before any registration is attempted.
        ArgumentNullException.ThrowIfNull(services);

        services.AddScoped<IProjectService, ProjectService>();
        services.AddScoped<IHistoryService, HistoryService>();
        services.AddScoped<IAuditService, AuditService>();
        services.AddScoped<IScheduleService, ScheduleService>();
        // Registered as its concrete class with no interface, so consumers must request
        // AuditHintLoader itself.
        services.AddScoped<AuditHintLoader>();
        services.AddScoped<IHintService, HintService>();
        services.AddScoped<IInsightService, InsightService>();
        services.AddScoped<IUrlService, UrlService>();
        services.AddScoped<ILostAndFoundService, LostAndFoundService>();
        services.AddScoped<IReportService, ReportService>();

        // Picks up every validator type in the assembly that holds IAssemblyMarker, giving them
        // the same scoped lifetime as the services above.
        services.AddValidatorsFromAssemblyContaining<IAssemblyMarker>(ServiceLifetime.Scoped);

        // Returning the input collection lets callers chain further registrations.
        return services;
    }
}
