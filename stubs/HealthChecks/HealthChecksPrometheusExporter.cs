// Stands in for AspNetCore.HealthChecks.Prometheus.Metrics (UseHealthChecksPrometheusExporter, which ApplicationBuilder
// calls), which no registry here serves. It runs the registered health checks on each request to the path and writes
// their results in the Prometheus text format: healthcheck{healthcheck="name"} 1 healthy, 0.5 degraded, 0 unhealthy,
// and healthcheck_duration_seconds per check.
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Microsoft.AspNetCore.Builder;

public static class HealthChecksPrometheusExporterExtensions
{
    public static IApplicationBuilder UseHealthChecksPrometheusExporter(this IApplicationBuilder app, PathString path)
        => app.Map(path, branch => branch.Run(async context =>
        {
            var report = await context.RequestServices.GetRequiredService<HealthCheckService>()
                .CheckHealthAsync(context.RequestAborted).ConfigureAwait(false);
            var text = new StringBuilder();
            text.Append("# TYPE healthcheck gauge\n");
            foreach (var (name, entry) in report.Entries)
            {
                var value = entry.Status switch { HealthStatus.Healthy => "1", HealthStatus.Degraded => "0.5", _ => "0" };
                text.Append(CultureInfo.InvariantCulture, $"healthcheck{{healthcheck=\"{name}\"}} {value}\n");
            }

            text.Append("# TYPE healthcheck_duration_seconds gauge\n");
            foreach (var (name, entry) in report.Entries)
            {
                text.Append(CultureInfo.InvariantCulture, $"healthcheck_duration_seconds{{healthcheck=\"{name}\"}} {entry.Duration.TotalSeconds}\n");
            }

            context.Response.ContentType = "text/plain; version=0.0.4";
            await context.Response.WriteAsync(text.ToString(), context.RequestAborted).ConfigureAwait(false);
        }));
}
