/*
 * ASP.NET Core middleware that rejects any request carrying a known proxy or tunnel header, or any
 * header whose name starts with ngrok- or x-ngrok-. Each rejection is logged with the path, the
 * header and the remote address, then answered with a 403 application/problem+json body. Other
 * requests pass unchanged to the next delegate.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Serilog;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

public sealed class DesktopTunnelGuard
{
    /// <summary>
    /// Sent as error_code in the denial body, so clients can tell this rejection apart from other
    /// 403 responses.
    /// </summary>
    private const string ErrorCode = "forbidden_proxied_request";

    // A local direct connection never carries these proxy headers. They are an
    // unconditional property of a tunnelled (ngrok or similar) request, so they
    // are treated as a hard deny. Header names are case-insensitive; Kestrel
    // normalises incoming names before the middleware sees them.
    private static readonly FrozenSet<string> ProxyHeaderNames = new[]
    {
        "X-Forwarded-For",
        "X-Forwarded-Proto",
        "X-Forwarded-Host",
        "X-Forwarded-Port",
        "X-Original-Host",
        "X-Real-IP",
        "Forwarded",
        "CF-Connecting-IP",
        "CF-Ray",
        "CF-IPCountry",
        "CF-Worker",
        "True-Client-IP"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Compared case-insensitively as name prefixes. For example, "Ngrok-Skip-Browser-Warning" is
    /// denied.
    /// </summary>
    private const string NgrokHeaderPrefix = "ngrok-";
    private const string NgrokVendorHeaderPrefix = "x-ngrok-";

    private readonly RequestDelegate _next;
    private readonly ILogger _logger;

    public DesktopTunnelGuard(RequestDelegate next, ILogger logger)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        ArgumentNullException.ThrowIfNull(logger);
        // The false argument stores SourceContext as a plain string, so log entries are attributed
        // to this guard by name.
        _logger = logger.ForContext("SourceContext", nameof(DesktopTunnelGuard), false);
    }

    public Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Only header names are inspected, never values, so even an empty X-Forwarded-For causes a
        // denial.
        var proxyHeader = FindProxyHeader(context.Request.Headers);

        if (proxyHeader is not null)
        {
            _logger.Warning(
                "Denied a proxied/tunnelled request to {Path} (header {Header}) from {RemoteIp}",
                context.Request.Path,
                proxyHeader,
                context.Connection.RemoteIpAddress);

            return DenyAsync(context);
        }

        // Reached only when no proxy header was found; on denial _next is never called, which ends
        // the pipeline here.
        return _next(context);
    }

    /// <summary>
    /// Returns the first matching name in the header dictionary's enumeration order, or null when
    /// nothing matches.
    /// </summary>
    private static string? FindProxyHeader(IHeaderDictionary headers)
    {
        foreach (var (name, _) in headers)
        {
            if (ProxyHeaderNames.Contains(name) ||
                name.StartsWith(NgrokHeaderPrefix, StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith(NgrokVendorHeaderPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
        }

        return null;
    }

    private static Task DenyAsync(HttpContext context)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        context.Response.ContentType = "application/problem+json";

        var body = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["title"] = "Forbidden",
            ["status"] = StatusCodes.Status403Forbidden,
            ["detail"] = "This request appears to be proxied or tunnelled; the Dalrotix local API only accepts direct local connections.",
            ["error_code"] = ErrorCode
        };

        // With the Web defaults, dictionary keys are written exactly as given. Writing stops if
        // the client aborts the request.
        return JsonSerializer.SerializeAsync(context.Response.Body, body, JsonOptions, context.RequestAborted);
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
