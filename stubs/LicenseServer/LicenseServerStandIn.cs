// Stand-in for the Dalrotix licensing API (the api/v1/license3, api/v1/updates and api/v1/audit
// endpoints that Dalrotix.Licensing.BaseLicenseClient and
// Dalrotix.Licensing.Desktop.Api.Client.DesktopApiClient call), its feature flags (api/v1/flags:resolve,
// which FeatureFlagProvider calls) and its IP lookup (api/ServerAuth/GetIpAddress, which ProxyChecker
// calls), which cannot be had here.
// It listens on 127.0.0.1 only and never grants a licence: validity and activation answer false,
// trial and audit-configuration requests are refused, report views need an upgrade, relay
// credentials are denied. Sign-in succeeds for the one account the stand-in is started with
// (email and password), with no licence attached; any other email or password is refused with
// 401 and an ErrorResponse body ({"error": ...}), as the licensing client reads a refusal.
// A feature flag is on when its key is one of the flags the stand-in is started with (flagsOn), and
// unknown (the caller's default, off) otherwise. The IP lookup answers the caller's address as a JSON string.
// Point the client's licensing base address (LicenseCheckerOptions.BaseUri, the DesktopApiClient
// base URL) at BaseAddress.
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dalrotix.Stubs.LicenseServer;

public sealed class LicenseServerStandIn : IAsyncDisposable
{
    private const string Refusal = "This licence server stand-in grants no licences.";

    private readonly WebApplication _app;

    private LicenseServerStandIn(WebApplication app, Uri baseAddress)
    {
        _app = app;
        BaseAddress = baseAddress;
    }

    public Uri BaseAddress { get; }

    /// <summary>
    /// Starts the stand-in on 127.0.0.1; port 0 picks a free port. Only the account given by
    /// accountEmail and accountPassword can sign in; with none, every sign-in is refused. The flags
    /// named in flagsOn (keys such as "social-report") are on; every other flag is unknown.
    /// </summary>
    public static async Task<LicenseServerStandIn> StartAsync(
        int port = 0, CancellationToken cancellationToken = default, string? accountEmail = null, string? accountPassword = null,
        IEnumerable<string>? flagsOn = null)
    {
        var on = new HashSet<string>(flagsOn ?? [], StringComparer.Ordinal);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = builder.Build();

        app.MapPost("/api/v1/license3/{action}", (string action, HttpRequest request) => Answer(action, request, accountEmail, accountPassword));
        app.MapPost("/api/v1/license3/relay-installation-credential/{action}", () => Refuse(StatusCodes.Status403Forbidden));
        app.MapGet("/api/v1/license3/has-connection", () => Results.Json("ok"));
        app.MapPost("/api/v1/audit/send-audit-finished-alert", () => Results.Json(true));
        app.MapPost("/api/v1/updates/is-update-available", () => Results.Json(new { updateAvailable = false }));
        app.MapPost("/api/v1/flags:resolve", (HttpRequest request) => ResolveFlags(request, on));
        app.MapGet("/api/ServerAuth/GetIpAddress", (HttpContext context) => Results.Json(context.Connection.RemoteIpAddress?.ToString()));

        await app.StartAsync(cancellationToken).ConfigureAwait(false);
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new LicenseServerStandIn(app, new Uri(address.TrimEnd('/') + "/"));
    }

    private static async Task<IResult> Answer(string action, HttpRequest request, string? accountEmail, string? accountPassword)
    {
        switch (action)
        {
            case "account-login":
                // Sign-in succeeds for the one account only, and carries no licence.
                using (var body = await JsonDocument.ParseAsync(request.Body).ConfigureAwait(false))
                {
                    var email = Property(body.RootElement, "email");
                    if (accountEmail is null || !string.Equals(email, accountEmail, StringComparison.OrdinalIgnoreCase)
                        || Property(body.RootElement, "password") != accountPassword)
                    {
                        return Refuse(StatusCodes.Status401Unauthorized, "Incorrect email or password.");
                    }

                    return Results.Json(new { userId = 1, email, activated = false, type = "None", licenseExpired = false });
                }
            case "is-subscription-license-valid":
            case "activate-subscription-license":
            case "create-account":
            case "newsletter-signup":
                return Results.Json(false);
            case "deactivate-subscription-license":
            case "account-reset-password":
                return Results.Json(true);
            case "fetch-subscription-licenses":
                return Results.Json(new { userMachineStatus = "None", licenses = Array.Empty<object>() });
            case "fetch-recently-expired-licenses":
                return Results.Json(Array.Empty<object>());
            case "can-view-report":
            case "update-website-audit-log":
                return Results.Json(new { canViewReport = false, upgradeRequired = true, error = Refusal });
            default:
                // Trial licences, audit configuration and anything else: refused.
                return Refuse(StatusCodes.Status403Forbidden);
        }
    }

    // The client asks for one flag at a time as "flags/<key>"; a flag that is on answers with
    // variant "on" and {"enabled": true}, any other is left out (not found).
    private static async Task<IResult> ResolveFlags(HttpRequest request, HashSet<string> on)
    {
        using var body = await JsonDocument.ParseAsync(request.Body).ConfigureAwait(false);
        var resolved = body.RootElement.GetProperty("flags").EnumerateArray()
            .Select(flag => flag.GetString()!)
            .Where(flag => flag.StartsWith("flags/", StringComparison.Ordinal) && on.Contains(flag["flags/".Length..]))
            .Select(flag => new { flag, variant = "on", value = new { enabled = true } });
        return Results.Json(new { resolvedFlags = resolved.ToList() });
    }

    private static IResult Refuse(int statusCode, string error = Refusal) => Results.Json(new { error }, statusCode: statusCode);

    private static string? Property(JsonElement body, string camelCaseName) =>
        body.TryGetProperty(camelCaseName, out var value) || body.TryGetProperty(char.ToUpperInvariant(camelCaseName[0]) + camelCaseName[1..], out value)
            ? value.GetString()
            : null;

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }
}
