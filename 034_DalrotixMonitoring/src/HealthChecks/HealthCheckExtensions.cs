/*
 * Writes a health report as compact camelCase JSON. The body holds the overall status, the total
 * duration, and one entry per check with its description, duration, status name, exception message
 * and data; null fields are omitted.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Dalrotix.Monitoring.HealthChecks;

public static class HealthCheckExtensions
{
    public static Task WriteResponse(HttpContext context, HealthReport report)
    {
        var jsonSerializerOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        var json = JsonSerializer.Serialize(new
        {
            status = report.Status.ToString(),
            totalDuration = report.TotalDuration,
            entries = report.Entries.Select(e => new
            {
                key = e.Key,
                description = e.Value.Description,
                duration = e.Value.Duration,
                status = Enum.GetName(e.Value.Status),
                error = e.Value.Exception?.Message,
                data = e.Value.Data
            }).ToList()
        }, jsonSerializerOptions);

        context.Response.ContentType = "application/json";
        // The status code is always 200, whatever the report's status, so clients must read the
        // body's status field to tell healthy from unhealthy.
        context.Response.StatusCode = StatusCodes.Status200OK;

        // The write is cancelled if the client aborts the request.
        return context.Response.WriteAsync(json, context.RequestAborted);
    }
}
