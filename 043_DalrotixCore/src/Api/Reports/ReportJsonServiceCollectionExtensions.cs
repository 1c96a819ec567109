/*
 * Registers the report JSON services on a dependency-injection collection using only Try-style
 * additions, so anything the caller registered earlier for a service type is kept. Single services
 * go through TryAddSingleton, which skips the call when any registration for that service type
 * already exists. Projections and dataset providers go through TryAddEnumerable, which adds each
 * implementation once per service type, so calling this method twice creates no duplicates. Every
 * registration is a singleton, so each type is built at most once per container.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dalrotix.Core.Api.Reports.Providers;

namespace Dalrotix.Core.Api.Reports;

/// <summary>
/// Registers the v2 JSON-per-report builder and its providers.
///
/// Caller responsibilities:
///   - Register <see cref="ReportJsonFileStore"/> yourself with the appropriate
///     <c>resolveDataDirectoryForAudit</c> callback.
///   - Register any custom <see cref="IReportCrawlAccessor"/> before calling this; otherwise the
///     default accessor is used.
/// </summary>
public static class ReportJsonServiceCollectionExtensions
{
    public static IServiceCollection AddReportJsonBuilder(this IServiceCollection services)
    {
        services.TryAddSingleton<DescriptionResolver>();
        // ReportManifestRegistry takes the DescriptionResolver registered above and loads every
        // embedded manifest in its constructor. It throws when a filename stem and its report
        // field disagree, so a bad manifest fails on the first resolution of this singleton.
        services.TryAddSingleton<ReportManifestRegistry>();
        services.TryAddSingleton<AvailabilityEvaluator>();

        // Dataset projections.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<Dalrotix.Core.Api.Reports.Projections.IDatasetProjection, Dalrotix.Core.Api.Reports.Projections.NameCountProjection>());
        // Each implementation is added only if that exact type is not yet registered for
        // IDatasetProjection; an injected IEnumerable<IDatasetProjection> yields them in this
        // registration order.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<Dalrotix.Core.Api.Reports.Projections.IDatasetProjection, Dalrotix.Core.Api.Reports.Projections.PickFieldsProjection>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<Dalrotix.Core.Api.Reports.Projections.IDatasetProjection, Dalrotix.Core.Api.Reports.Projections.DepthByStatusProjection>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<Dalrotix.Core.Api.Reports.Projections.IDatasetProjection, Dalrotix.Core.Api.Reports.Projections.PieChartSeriesProjection>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<Dalrotix.Core.Api.Reports.Projections.IDatasetProjection, Dalrotix.Core.Api.Reports.Projections.ChartCategorySeriesProjection>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<Dalrotix.Core.Api.Reports.Projections.IDatasetProjection, Dalrotix.Core.Api.Reports.Projections.NameIntArraySeriesProjection>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<Dalrotix.Core.Api.Reports.Projections.IDatasetProjection, Dalrotix.Core.Api.Reports.Projections.PrimitiveBucketsProjection>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<Dalrotix.Core.Api.Reports.Projections.IDatasetProjection, Dalrotix.Core.Api.Reports.Projections.MeasureSeriesProjection>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<Dalrotix.Core.Api.Reports.Projections.IDatasetProjection, Dalrotix.Core.Api.Reports.Projections.LostAndFoundProjection>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<Dalrotix.Core.Api.Reports.Projections.IDatasetProjection, Dalrotix.Core.Api.Reports.Projections.TableRowsProjection>());
        // The bundle's hintStatisticsList.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<Dalrotix.Core.Api.Reports.Projections.IDatasetProjection, Dalrotix.Core.Api.Reports.Projections.HintStatisticsListProjection>());
        services.TryAddSingleton<Dalrotix.Core.Api.Reports.Projections.ProjectionRegistry>();

        // Dataset providers.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IReportDatasetProvider, LostAndFoundProvider>());
        // Same once-per-implementation rule as the projections, here for IReportDatasetProvider.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IReportDatasetProvider, ContentExtractionProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IReportDatasetProvider, ContentSearchProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IReportDatasetProvider, KeywordsAggregateProvider>());
        services.TryAddSingleton<ReportDatasetProviderRegistry>();

        // Sample-URL resolver.
        services.TryAddSingleton<ISampleUrlsProvider, EmptySampleUrlsProvider>();

        // Outer-builder services.
        services.TryAddSingleton<IReportCrawlAccessor, DefaultReportCrawlAccessor>();
        // A caller's own IReportBuildContextFactory registered before this call takes precedence
        // over this default.
        services.TryAddSingleton<IReportBuildContextFactory, ReportBuildContextFactory>();
        // Memoises the per-audit derived context (slug → hints) for BuildAllAsync; see the type for the
        // invalidation contract.
        services.TryAddSingleton<ReportBuildContextCache>();

        // Eager bundle builder.
        services.TryAddSingleton<IReportJsonBuilder, ReportJsonBuilder>();

        // Returns the same collection so further registrations can be chained.
        return services;
    }
}
