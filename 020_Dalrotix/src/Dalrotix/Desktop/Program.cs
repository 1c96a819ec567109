/*
 * Boots the desktop backend process. It picks the environment, with an optional override from
 * electron.config.json, creates the Loki logger and enforces a single running instance. It then
 * hands off to RunApplicationAsync, which registers the desktop, MCP, OAuth and V1 API services
 * and builds the request pipeline. Startup failures are tagged with a boundary name and finally
 * logged by ReportBoundaryFailure, through the Loki logger when it exists and through the console
 * logger otherwise.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;
using Dalrotix.Api.Auth;
using Dalrotix.Api.Auth.OpenIddict;
using Dalrotix.Api.Endpoints;
using Dalrotix.Api.Endpoints.V1.Auth;
using Dalrotix.Api.Endpoints.RateLimiting;
using Dalrotix.Common.Configuration;
using Dalrotix.Common.Networking.Tls;
using Dalrotix.Configuration;
using Dalrotix.Core;
using Dalrotix.Core.Api.Reports;
using Dalrotix.Core.Api.Reports.Providers;
using Dalrotix.Core.Data;
using Dalrotix.Core.Monitoring;
using Dalrotix.Core.Security;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Desktop.Core;
using Dalrotix.Desktop.Core.Crawler;
using Dalrotix.Desktop.Core.FeatureManagement;
using Dalrotix.Desktop.Core.Infrastructure;
using Dalrotix.Desktop.Core.Licensing;
using Dalrotix.Desktop.Core.Logging;
using Dalrotix.Desktop.Core.Metrics;
using Dalrotix.Desktop.Core.Power;
using Dalrotix.Desktop.Core.Upgrades;
using Dalrotix.Desktop.Diagnostic;
using Dalrotix.Desktop.Electron;
using Dalrotix.Desktop.Relay;
using Dalrotix.FeatureFlags.Client;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Newsletter;
using Dalrotix.Licensing;
using Dalrotix.MCP.Desktop.Extensions;
using Dalrotix.Monitoring.Logging;
using Dalrotix.Upgrade;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Relay;
using Dalrotix.WebsiteAuditor.Infrastructure;
using ApplicationBuilder = Dalrotix.WebsiteAuditor.Infrastructure.ApplicationBuilder;
using ILogger = Serilog.ILogger;
using Path = System.IO.Path;

namespace Dalrotix.Desktop;

public class Program
{
    private static async Task Main(string[] args)
    {
        // Called before anything else in the process, including logger creation and all network
        // setup.
        MacOsTlsBackend.EnableNetworkFrameworkForProcess();

        // Started here so the startup metric recorded at ApplicationStarted covers configuration
        // loading, logger setup and service registration, not just web host startup.
        var backendStartup = Stopwatch.StartNew();
        // Console-only fallback logger. It receives override warnings before the Loki logger
        // exists, and fatal reports when creating that logger fails.
        var defaultLogger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console()
            .Enrich.FromLogContext()
            .Enrich.WithDemystifiedStackTraces()
            .CreateLogger();

        var environmentType = EnvironmentTypeHelper.GetEnvironmentType();
        var configFilePath = Path.Combine(AppContext.BaseDirectory, "electron.config.json");
        var environmentOverride = ElectronConfig.ReadEnvironmentOverride(
            configFilePath,
            detail => defaultLogger.Warning(
                "Electron environment override warning for {FilePath}: {Detail}",
                configFilePath,
                detail));

        // When the override is set, it is also exported to the process environment so later
        // configuration reads agree. ASPNETCORE_ENVIRONMENT drives the ASP.NET Core environment,
        // and the double underscore is the environment-variable separator for the configuration
        // key.
        if (environmentOverride.HasValue)
        {
            environmentType = environmentOverride.Value;
            Environment.SetEnvironmentVariable("Dalrotix__EnvironmentType", environmentType.ToString());
            Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", environmentType.ToString());
        }

        // Declared outside the try so the catch and finally can use it. It stays null if
        // DesktopLogger.CreateLogger throws, which routes the failure report to defaultLogger.
        ILokiLogger? logger = null;

        try
        {
            logger = DesktopLogger.CreateLogger(environmentType);
            UnhandledExceptionHandlers.Install(logger, null);
            logger.AddGlobalEnrichProperty("CorrelationId", DesktopTelemetry.SessionId);

            logger.UpdateConsoleLogEventLevel(LogEventLevel.Information);
            logger.UpdateLokiLogEventLevel(LogEventLevel.Information);

            // Only the exact string "1" skips the guard. Values such as "true" or "yes" leave it
            // active.
            var skipGuard = string.Equals(
                Environment.GetEnvironmentVariable("DALROTIX_SKIP_SINGLE_INSTANCE"),
                "1",
                StringComparison.Ordinal);
            IDisposable? singleInstance = null;

            if (!skipGuard)
            {
                // The logger is passed to the guard only on non-Windows platforms. A null result
                // means the guard was not acquired and is treated as another instance already
                // running.
                singleInstance = SingleInstanceGuard.InitializeSingleInstanceGuard(
                    true,
                    RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                        ? null
                        : logger);

                if (singleInstance == null)
                {
                    logger.Warning(
                        "Dalrotix is already running (ProcessId={ProcessId})",
                        Environment.ProcessId);
                    // Environment.Exit ends the process without running the finally below, so the
                    // logger must be flushed explicitly here.
                    logger.Flush();
                    Environment.Exit(0);
                    return;
                }
            }

            // A using on a null reference is legal and disposes nothing. When the guard was
            // acquired, it is held for the whole application run and released afterwards.
            using (singleInstance)
            {
                await RunApplicationAsync(args, logger, environmentType, backendStartup);
            }
        }
        catch (Exception ex)
        {
            ReportBoundaryFailure(ex, "Dalrotix Desktop Process Error", logger, defaultLogger);
        }
        finally
        {
            logger?.Flush();
        }
    }

    internal static string ResolveDatabaseDirectory(string auditUuid)
    {
        // Opens a new writeable session on every call and disposes it before returning. It is used
        // as the directory resolver handed to ReportJsonFileStore.
        using (var session = MainDatabaseSessionFactory.CreateWriteableSession())
        {
            // An unknown UUID throws instead of returning null, so callers never receive a missing
            // directory.
            var crawl = session.Query(new GetWebsiteAuditCrawlByUuidQuery(auditUuid))
                ?? throw new InvalidOperationException($"Website audit crawl with UUID '{auditUuid}' not found.");
            return crawl.DataDirectoryPath;
        }
    }

    internal static async Task RunApplicationAsync(
        string[] args,
        ILokiLogger logger,
        EnvironmentType environmentType,
        Stopwatch backendStartup)
    {
        IAuditLokiLogger? auditLogger = null;

        try
        {
            var dalrotixConfigBuilder = new DesktopDalrotixConfigBuilder(logger);
            var dalrotixConfig = await dalrotixConfigBuilder.BuildAsync(CancellationToken.None);
            if (dalrotixConfig == null)
            {
                throw new Exception("DalrotixConfig is null");
            }

            var metricsClient = new DesktopMetricsClient();

            var licenseCheckerOptions = new LicenseCheckerOptions
            {
                Logger = logger
            };
            var licenseClient = new DesktopLicenseClient(licenseCheckerOptions);

            var crawlerLimitsClient = new DesktopCrawlerLimitsClient(logger);

            var connectionStringBuilder = new DesktopConnectionStringBuilder(logger);

            // The cast requires the logger from DesktopLogger to be a BaseLokiLogger; any other
            // ILokiLogger throws InvalidCastException here. Assigned to the outer variable so the
            // finally can flush it.
            auditLogger = DesktopAuditLogger.CreateLogger((BaseLokiLogger)logger);

            // Takes two callbacks: the first registers services against the configuration, and the
            // second configures the built app. Both capture dalrotixConfig, logger and
            // metricsClient from this method.
            var applicationBuilder = new ApplicationBuilder(
                new ApplicationBuilderOptions
                {
                    ApplicationAssembly = typeof(Program).Assembly,
                    DalrotixConfig = dalrotixConfig,
                    ConnectionStringBuilder = connectionStringBuilder,
                    Logger = logger,
                    AuditLogger = auditLogger,
                    LicenseClient = licenseClient,
                    LicenseClientContext = new DesktopLicenseClientContext(logger, licenseClient),
                    ControllersAssemblies =
                    [
                        typeof(Program).Assembly,
                        typeof(IApplicationMarker).Assembly
                    ],
                    RelaySessionFactory = DesktopRelaySession.Create,
                    AuditWakeLock = WindowsAuditWakeLock.CreateForCurrentPlatform(logger),
                    CrawlerLimitsClient = crawlerLimitsClient,
                    Upgrader = new DesktopUpgrader(logger)
                },
                (services, configuration) =>
                {
                    services.AddDesktopServices(
                        dalrotixConfig,
                        logger,
                        environmentType,
                        metricsClient);

                    // The machine id is null when SettingsHelper is not registered.
                    services.AddDesktopTelemetry(sp => sp.GetService<SettingsHelper>()?.Settings.MachineId);
                    
                    services.AddDalrotixMcpDesktop();
                    services.AddDalrotixApiAuth((IConfiguration)configuration);
                    services.AddDalrotixApiKeys();
                    services.AddV1ApiEndpoints();
                    services.AddDalrotixOAuth(
                        (IConfiguration)configuration,
                        false,
                        BackendEnvironment.McpIssuer,
                        true,
                        true,
                        BackendEnvironment.McpAudience);
                    services.AddMcpCredentialAdminServices();
                    services.AddSingleton<McpCredentialService>();
                    services.AddReportJsonBuilder();

                    // The store receives a method group and looks up each audit's data directory
                    // on demand through the main database.
                    services.AddSingleton(_ =>
                        new ReportJsonFileStore(ResolveDatabaseDirectory));

                    services.AddSingleton<ISampleUrlsProvider, HintUrlSampleUrlsProvider>();

                    // One writeable main session per DI scope, so each request gets its own
                    // session, which the scope disposes.
                    services.AddScoped<IMainDatabaseSession>(_ =>
                        MainDatabaseSessionFactory.CreateWriteableSession());

                    services.AddScoped<IAuthAuditDatabaseSession>(_ =>
                        AuthAuditDatabaseSessionFactory.CreateSession());

                    services.AddDalrotixAuthAudit();

                    services.AddDalrotixNullTierQuota();

                    services.AddDesktopRemoteFeatureFlags(new Uri(BackendEnvironment.DesktopApiBaseUrl));
                    services.AddSingleton<SnapshotFeatureProvider>();
                    // The fallback is resolved lazily from the container, so it depends on the
                    // SnapshotFeatureProvider singleton registered just above.
                    services.AddFeatureFlags(
                        "crawl",
                        (IConfiguration)configuration,
                        flags => flags.WithFallback(sp => sp.GetRequiredService<SnapshotFeatureProvider>()));
                },
                null,
                app =>
                {
                    var settingsHelper = app.Services.GetRequiredService<SettingsHelper>();
                    settingsHelper.EnableDesktopAccountTelemetry();

                    // Resolved now rather than inside the ApplicationStopped callback, which
                    // flushes it during shutdown.
                    var loggerInstance = app.Services.GetRequiredService<ICompatibilityLokiLogger>();

                    app.Lifetime.ApplicationStarted.Register(() => DesktopOperations.RecordStartup(backendStartup.Elapsed.TotalSeconds, logger));
                    app.Lifetime.ApplicationStopping.Register(() => logger?.Information("Desktop lifecycle {DesktopEvent}", "backend_stopping"));
                    app.Lifetime.ApplicationStopped.Register(loggerInstance.Flush);

                    // The auth audit schema is migrated before any middleware or endpoint is
                    // mapped. The temporary scope disposes the scoped session once migration
                    // finishes.
                    using (var scope = app.Services.CreateScope())
                    {
                        var session = scope.ServiceProvider.GetRequiredService<IAuthAuditDatabaseSession>();
                        session.Migrate();
                    }

                    app.UseWhen(
                        context => context.Request.Path.StartsWithSegments("/oauth"),
                        branch =>
                        {
                            // Placed first in the branch so requests it rejects never reach
                            // authentication or authorization.
                            branch.UseMiddleware<DesktopLocalOnlyGuard>();
                            branch.UseAuthentication();
                            branch.UseAuthorization();
                            branch.UseMiddleware<AuthenticationMiddleware>();
                        });

                    // Same pipeline as /oauth. The two branches must stay in step for the MCP and
                    // V1 API endpoints mapped below.
                    app.UseWhen(
                        context => context.Request.Path.StartsWithSegments("/mcp") || context.Request.Path.StartsWithSegments("/api"),
                        branch =>
                        {
                            branch.UseMiddleware<DesktopLocalOnlyGuard>();
                            branch.UseAuthentication();
                            branch.UseAuthorization();
                            branch.UseMiddleware<AuthenticationMiddleware>();
                            // After authentication, so the caller's principal is known; it gates
                            // /api/v1 only.
                            branch.UseDalrotixApiRateLimiting();
                        });

                    // Endpoints are mapped after the UseWhen branches, so requests under /oauth,
                    // /mcp and /api pass through their branch middleware before reaching these
                    // handlers.
                    app.MapDalrotixMcpDesktop(BackendEnvironment.McpHostSuffix);
                    app.MapDalrotixOAuth();
                    app.MapDalrotixConsent();
                    app.MapMcpCredentialAdminEndpoints();
                    app.MapV1ApiEndpoints("/api/v1");

                    // Runs last, after the whole pipeline is configured.
                    app.Services.EnableRemoteFeatureFlags();
                },
                null);

            // Checked only on Windows. A missing TLS 1.3 is logged as a warning and startup
            // continues.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var tlsStatus = Tls13Support.Check();
                if (tlsStatus != Tls13Status.Available)
                {
                    logger.Warning(
                        "TLS 1.3 is disabled on this computer (status: {TlsStatus}). Sites requiring TLS 1.3 will fail to connect. This is typically caused by antivirus software modifying Windows registry settings.",
                        tlsStatus);
                }
            }

            DesktopOperations.Enable();
            logger.Information("Starting Desktop Application");
            await applicationBuilder.StartAsync();
        }
        catch (Exception ex)
        {
            // Tags the exception with this method's name and rethrows it with its original stack
            // trace. ReportBoundaryFailure in Main then logs "RunApplicationAsync" instead of
            // "Dalrotix Desktop Process Error".
            ex.Data["Boundary"] = "RunApplicationAsync";
            throw;
        }
        finally
        {
            // Null when the failure happened before the audit logger was created.
            auditLogger?.Flush();
        }
    }

    internal static void ReportBoundaryFailure(Exception ex, string boundary, ILogger? logger, ILogger? defaultLogger)
    {
        // A Boundary entry that is not a string falls back to the caller's boundary name. For
        // example, Data["Boundary"] = 42 logs the boundary as "Dalrotix Desktop Process Error"
        // when called from Main.
        var secondaryBoundary = ex.Data.Contains("Boundary")
            ? (ex.Data["Boundary"] as string ?? boundary)
            : boundary;

        // A null logger means the Loki logger was never created, so the console defaultLogger
        // reports the failure. If both are null, nothing is logged, but the static Serilog logger
        // is still closed.
        if (logger is null)
        {
            defaultLogger?.Fatal(ex, "Unhandled exception at startup boundary {Boundary}", secondaryBoundary);
            Log.CloseAndFlush();
            return;
        }

        // Both branches end with Log.CloseAndFlush, which acts on the static Serilog Log.Logger
        // rather than on either logger passed in.
        logger.Fatal(ex, "Unhandled exception at startup boundary {Boundary}", secondaryBoundary);
        Log.CloseAndFlush();
    }
}
