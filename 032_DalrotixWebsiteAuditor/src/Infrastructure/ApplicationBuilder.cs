/*
 * Builds and runs the web host for the auditing service in desktop or cloud mode, as chosen by the
 * configuration object passed in the options. The constructor runs the whole startup in a fixed
 * order: process-wide defaults, data directories and the main SQLite database with its migrations,
 * service registration, building the host, settings and version stamping, the local proxy and
 * Chrome, the licence, the optional relay session, and last the middleware pipeline. Later steps
 * read fields that earlier ones set, such as the settings helper, the proxy manager and the built
 * application, so the steps cannot be reordered freely. StartAsync raises Started and runs the
 * host. StopAsync cancels the shared token, drains the relay, pauses audits, and stops the host,
 * proxy and Chrome within a time bound, then raises Stopped, which asks the host lifetime to stop.
 * The static helpers for CORS, authorization, JWT authentication and controllers are public so
 * another host can register the same pieces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Serilog;
using Serilog.Extensions.Logging;
using Dalrotix.Common.Configuration;
using Dalrotix.Common.IO;
using Dalrotix.Configuration;
using Dalrotix.Core;
using Dalrotix.Core.Api.Handlers;
using Dalrotix.Core.Api.Middleware;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Commands;
using Dalrotix.Core.Crawler.Command;
using Dalrotix.Core.Data;
using Dalrotix.Core.HttpServer.Jwt;
using Dalrotix.Core.IO;
using Dalrotix.Core.Networking.ProxyCheck;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Proxy;
using Dalrotix.Core.Security;
using Dalrotix.Core.SignalR;
using Dalrotix.Core.SignalR.Hubs;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.UserAgents;
using Dalrotix.Core.Localization;
using Dalrotix.Core.Extensions;
using Dalrotix.License.Abstractions;
using Dalrotix.Monitoring.Logging;
using Dalrotix.Monitoring.HealthChecks;
using Dalrotix.Monitoring.CorrelationId;
using Dalrotix.Proxy;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;
using Dalrotix.WebsiteAuditor.Abstractions.Relay;
using Dalrotix.WebsiteAuditor.Abstractions.Security;
using Dalrotix.WebsiteAuditor.Abstractions.UrlLists;
using Dalrotix.WebsiteAuditor.Auditing;
using Dalrotix.WebsiteAuditor.Auditing.Deletion;
using Dalrotix.WebsiteAuditor.HouseKeeping;
using Dalrotix.WebsiteAuditor.Infrastructure;
using Dalrotix.WebsiteAuditor.JobScheduling;
using Dalrotix.WebsiteAuditor.Licensing;
using Dalrotix.WebsiteAuditor.UrlLists;
using Dalrotix.Json;
using Dalrotix.Core.PdfReport;
using IPNetwork = Microsoft.AspNetCore.HttpOverrides.IPNetwork;
using Settings = Dalrotix.Configuration.Settings;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

public sealed class ApplicationBuilder
{
    /// <summary>
    /// Upper bound in bytes, shared by the multipart form limit and Kestrel's request body limit:
    /// 1024 × 1024 × 1024 × 30 = 32,212,254,720 bytes, which is 30 GiB. The long literal on the
    /// first factor keeps the whole multiplication in 64 bits, where int arithmetic would overflow.
    /// </summary>
    private const long TenGb = 1024L * 1024 * 1024 * 30;

    /// <summary>
    /// Seconds given to HostOptions.ShutdownTimeout, which is how long the host waits for hosted
    /// services to stop during shutdown.
    /// </summary>
    private const int GracefulApplicationShutdownTimeout = 5;

    /// <summary>
    /// Set on the first StopAsync call so that later calls return at once. It is never reset, so
    /// one builder instance stops only once.
    /// </summary>
    private bool _isStopping;

    /// <summary>
    /// Set by StopApplicationGracefullyAsync before it pauses audits. StopAsync also returns early
    /// when this is already true.
    /// </summary>
    private bool _isShuttingDown;

    private readonly WebApplicationBuilder _builder;

    private readonly ApplicationBuilderOptions _options;

    private readonly Action<IServiceCollection, IConfigurationBuilder> _configureServices;

    private readonly Action<WebApplication> _initWebApplication;

    private readonly Action<WebApplication> _postWebApplication;

    private readonly Func<IFileProvider, IFileProvider> _browserFileProvider;

    private readonly IServiceCollection _services;

    private readonly ILokiLogger _logger;

    private readonly Serilog.ILogger _contextLogger;

    private readonly bool _isCloud;

    private readonly DalrotixConfig _dalrotixConfig;

    /// <summary>
    /// Created during service registration by InitSettingsHelper. JWT key resolution, protected
    /// settings, proxy, Chrome, licence and relay steps all read it afterwards, so it must exist
    /// before any of them runs.
    /// </summary>
    private SettingsHelper _settingsHelper;

    /// <summary>
    /// Stays null until ConfigureChromeProcess, which runs after the host is built. The container
    /// resolves it through a factory that reads this field, so it must not be requested before
    /// then.
    /// </summary>
    private ChromeProcessManager _chromeProcessManager;

    /// <summary>
    /// Created in InitProxyServer and registered as the IProxyServerManager instance.
    /// ConfigureProxyServer starts it, ConfigureChromeProcess reads its bound port, and StopAsync
    /// stops and disposes it.
    /// </summary>
    private ProxyServerManager _proxyServerManager;

    /// <summary>
    /// Built by InitWebApplication. The middleware, health-check, lifetime and stop steps all use
    /// it, so each of them must run after the build.
    /// </summary>
    private WebApplication _webApplication;

    /// <summary>
    /// Cancelled at the start of StopAsync. Its token is the one handed to the relay session's
    /// Start, so cancelling it signals the relay to wind down.
    /// </summary>
    private readonly CancellationTokenSource _applicationCancellationTokenSource = new();

    /// <summary>
    ///     This event will be raised when an exception is thrown on the worker thread.
    /// </summary>
    public Action<Exception, string> Error;

    /// <summary>
    ///     This event will be raised when the crawl completes.
    /// </summary>
    public Action<bool> ProcessFinished;

    /// <summary>
    ///     This event will be raised when the crawl starts.
    /// </summary>
    public Action ProcessStarted;

    /// <summary>
    ///     This event will be raised when the application is started.
    /// </summary>
    public Action Started;

    /// <summary>
    ///     This event will be raised when the application is stopped.
    /// </summary>
    public Action Stopped;

    /// <summary>
    /// Connection string of the main database session, captured in InitMainDatabaseSession and
    /// consumed by UpgradeApplication.
    /// </summary>
    private string _mainDatabaseSessionConnectionString;

    /// <summary>
    /// Set only on the cloud path by CloudFileProviders. Both providers point at disk folders but
    /// neither is added to the request pipeline.
    /// </summary>
    private PhysicalFileProvider _dataDirectoryFileProvider;

    private PhysicalFileProvider _pdfDirectoryFileProvider;

    // Dedicated loopback port for the MCP listener, distinct from the main Kestrel port.
    private const int DefaultMcpPort = 10443;

    private const string ForwardedHeadersKnownNetworksKey = "ForwardedHeaders:KnownNetworks";

    /// <summary>
    /// Created on first use by GetProtectedSettingsStore and then reused for every later protected
    /// setting.
    /// </summary>
    private ProtectedSettingsStore _protectedSettingsStore;

    /// <summary>
    /// Owns the standalone data-protection provider behind the store. StopAsync disposes it in its
    /// finally block, so it is released even when the teardown throws.
    /// </summary>
    private ServiceProvider _protectedSettingsContainer;
    /// <summary>
    /// Stays null in the cloud, when no factory is given, or when the factory returns null.
    /// StopAsync reaches it only through null-conditional calls, so a missing session is skipped.
    /// </summary>
    private IRelaySession _relaySession;

    /// <summary>
    /// Performs the whole startup synchronously. An exception from a step that does not catch its
    /// own errors, such as a failed database migration, propagates to the caller, and no instance
    /// is returned.
    /// </summary>
    public ApplicationBuilder(
        ApplicationBuilderOptions options,
        Action<IServiceCollection, IConfigurationBuilder> configureServices = null,
        Action<WebApplication> initWebApplication = null,
        Action<WebApplication> postWebApplication = null,
        Func<IFileProvider, IFileProvider> browserFileProvider = null)
    {
        // Configuration and callbacks are stored before InitWebApplicationBuilder runs because
        // that method reads _dalrotixConfig and _options. The loggers are assigned only after it,
        // so that method cannot log.
        _dalrotixConfig = options.DalrotixConfig;

        _options = options;
        _configureServices = configureServices;
        _initWebApplication = initWebApplication;
        _postWebApplication = postWebApplication;
        _browserFileProvider = browserFileProvider;

        // The builder is created early because every registration step writes into its Services
        // collection or reads its configuration.
        _builder = InitWebApplicationBuilder();
        _services = _builder.Services;

        _logger = options.Logger;
        // The loggers must be set before KillChromeOnStartup, whose background task logs through
        // _contextLogger.
        _contextLogger = _logger.ForContext<ApplicationBuilder>();
        _isCloud = _dalrotixConfig.IsCloud;

        // Queues the Chrome kill on a background task. Construction does not wait for it to
        // finish.
        KillChromeOnStartup();

        // Surface a non-production backend on startup so a developer immediately sees
        // which backend the bundle is talking to.
        if (!BackendEnvironment.IsProduction)
        {
            _contextLogger.Warning(
                "BACKEND ENVIRONMENT: {BackendEnvironment} — this install talks to "
                    + "the {BackendEnvironment} Dalrotix backend, not production",
                BackendEnvironment.Name,
                BackendEnvironment.Name
            );
        }

        // Process-wide defaults, such as SQLite defaults, number formats and the object pool size,
        // are applied before any database or service work.
        Initialize();
        LogDirectories();

        // The data directories are created here, before InitMainDatabaseSession writes the
        // database file into the data directory.
        DalrotixConfigService();
        DataDirectoriesService();
        InitMainDatabaseSession();

        // Runs after the database session step so the captured connection string is available.
        // When it is missing, the upgrade is skipped and an error is logged.
        UpgradeApplication();

        // All registrations, including the settings helper, the proxy manager and the JWT key
        // resolution, must be complete before the host is built on the next step. The built
        // provider does not see registrations added after Build.
        AddAndConfigureServices();

        InitWebApplication();

        // Settings are completed and saved only after the host is built. The settings helper
        // already exists from the registration step.
        InitSettings();

        // The proxy is started before Chrome is configured so that Chrome receives the proxy's
        // bound port.
        ConfigureProxyServer();
        ConfigureChromeProcess();

        // Licence loading follows InitSettings, so the licence context binds to settings that
        // already carry defaults and the subscription id.
        InitAndLoadLicenseContext();
        DownloadAndStartChrome();

        // Needs the built service provider and the loaded licence context, so it comes after both.
        InitRelayClient();
        // Registered after the Relay client so its drain runs ahead of Kestrel / SignalR /
        // database / Chrome teardown.
        ConfigureHostApplicationLifetime();

        // The pipeline is assembled last, once every service it resolves is registered and the
        // host is built.
        BuildWebApplicationMiddleware();
    }

    /// <summary>
    /// Creates a relay session only on a non-cloud install that was given a factory. The ports
    /// passed match the defaults that Kestrel and the MCP listener use, 10401 and DefaultMcpPort,
    /// so both sides agree unless an override is set.
    /// </summary>
    private void InitRelayClient()
    {
        if (_isCloud || _options.RelaySessionFactory is null)
        {
            return;
        }

        _relaySession = _options.RelaySessionFactory(
            new RelaySessionContext(
                _settingsHelper,
                StaticServiceProvider.ServiceCollection.Provider,
                _builder.Configuration,
                _options.LicenseClient,
                _options.LicenseClientContext,
                _logger,
                _options.KestrelPortOverride ?? 10401,
                _options.McpPortOverride ?? DefaultMcpPort
            )
        );

        // The factory may return null, and the install then runs without a relay.
        if (_relaySession is null)
        {
            return;
        }

        // Relay starts only once the application is started, after local settings,
        // database, proxy, Chrome and licence initialisation are complete.
        var relaySession = _relaySession;
        // Started is raised by StartAsync before the host runs. The copied local means the handler
        // starts the session created here, and the token comes from the source that StopAsync
        // cancels.
        Started += () => relaySession.Start(_applicationCancellationTokenSource.Token);
    }

    /// <summary>
    /// Raises Started synchronously first, so the relay is started before RunAsync begins running
    /// the host. The returned task completes when the host shuts down.
    /// </summary>
    public Task StartAsync()
    {
        Started?.Invoke();

        var lifetime = new CancellationTokenSource();

        // Flushes the logger when the process exits so that buffered entries are written before
        // the process ends.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            _contextLogger.Warning("AppDomain.CurrentDomain.ProcessExit called");

            _logger.Flush();
        };

        // Only logs. The handler does not set Cancel, so the default Ctrl+C handling goes ahead
        // and the process terminates.
        Console.CancelKeyPress += (_, _) =>
        {
            _contextLogger.Warning("Console.CancelKeyPress called");
        };

        return _webApplication.RunAsync(lifetime.Token);
    }

    /// <summary>
    /// Marks shutdown as under way, then asks the audit background controller to pause and queue
    /// all running work. It runs synchronously. It returns early when shutdown is already under way
    /// or when the controller cannot be resolved from the static provider.
    /// </summary>
    private void StopApplicationGracefullyAsync()
    {
        _contextLogger.Information("started");

        if (_isShuttingDown)
        {
            _contextLogger.Warning("early return - is already shutting down");

            return;
        }

        _contextLogger.Information("setting _isShuttingDown to true");

        // The flag is set before the controller lookup, so a second call takes the early return
        // even when the controller is missing.
        _isShuttingDown = true;

        var backgroundServiceController = StaticServiceProvider.ServiceCollection.Provider
            .GetService<IAuditBackgroundServiceController>();

        if (backgroundServiceController is null)
        {
            _contextLogger.Warning("Cannot PauseAllAndQueue - backgroundServiceController is null");

            return;
        }

        _contextLogger.Information("PauseAllAndQueue");
        backgroundServiceController.PauseAllAndQueue();
    }

    /// <summary>
    ///     How long the unattended-quit sequence may hold up <c>StopAsync</c>. Quit is a
    ///     responsiveness signal, so this is the bound behind which it is considered hung.
    /// </summary>
    // An SQLite ROLLBACK of an undone revert tens of GB in size can take a couple of minutes,
    // and the bound must sit well clear of it: cutting it short would tear the teardown
    // down mid-rollback.
    private static readonly TimeSpan QuitSequenceTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Guards against re-entry, then tears down in order: cancel the shared token, start the relay
    /// drain, pause audits, stop and dispose the host, stop the proxy, kill Chrome, await the drain
    /// and dispose the relay. Exceptions are logged and not thrown. The protected-settings
    /// container is always disposed, and once the guards pass, Stopped is raised in every case.
    /// </summary>
    public async Task StopAsync()
    {
        if (_isStopping)
        {
            _contextLogger.Information("Already Stopping Web Application");
            return;
        }

        if (_isShuttingDown)
        {
            _contextLogger.Warning("Already Shutting Down Web Application");
            return;
        }

        _isStopping = true;

        // Cancelling first lets the relay, which was started with this token, begin winding down
        // alongside the rest of the teardown.
        _applicationCancellationTokenSource.Cancel();
        try
        {
            // Bound the whole sequence so an exit can never hang on a teardown step that went
            // long: SqliteConnection.Close() turns into an unbounded ROLLBACK when an undone
            // revert is still open. Past the bound the operator quits again, which returns at once.
            using var cts = new CancellationTokenSource(QuitSequenceTimeout);

            // The drain starts before the host stops so it runs in parallel with the remaining
            // steps. With no relay, the already completed Task.CompletedTask is awaited instead.
            var relayDrainTask = _relaySession
                ?.StopAndDrainAsync(cts.Token)
                ?? Task.CompletedTask;

            // Audit work is paused and queued before the host stops, so the hosted audit services
            // are paused before their own shutdown begins.
            StopApplicationGracefullyAsync();

            _contextLogger.Information("Stopping Web Application");

            // Uses the bounded token. If the bound elapses, an OperationCanceledException from
            // here skips every later step and lands in the first catch.
            await _webApplication.StopAsync(cts.Token);

            _contextLogger.Information("Disposing web application");
            await _webApplication.DisposeAsync();

            if (_proxyServerManager is not null)
            {
                _contextLogger.Information("Stopping proxy server");
                // The proxy stop does not use the quit token, so it runs to completion even late
                // in the sequence.
                await _proxyServerManager.StopAsync(CancellationToken.None);
                _proxyServerManager.Dispose();
            }

            _contextLogger.Information("Killing Chrome]");
            // The kill runs on a background task that is not awaited, so Chrome may still be
            // exiting when StopAsync returns.
            KillChrome();

            // The drain itself is bounded by the same token.
            await relayDrainTask.ConfigureAwait(false);

            (_relaySession as IDisposable)?.Dispose();
        }
        catch (OperationCanceledException ex)
        {
            _contextLogger.Warning(
                ex,
                "Quit sequence was cancelled while stopping the web application for {SubscriptionLicenseId}; " +
                    "its bound is {QuitSequenceTimeoutSeconds}s",
                _dalrotixConfig.SubscriptionLicenseId,
                QuitSequenceTimeout.TotalSeconds
            );
        }
        catch (Exception ex)
        {
            _contextLogger.Error(ex, "Error stopping the web application for {SubscriptionLicenseId}", _dalrotixConfig.SubscriptionLicenseId);
        }
        finally
        {
            // Runs whether the teardown succeeded, was cancelled or failed. The container is null
            // when GetProtectedSettingsStore never ran.
            _protectedSettingsContainer?.Dispose();
        }

        _contextLogger.Information("Invoking Stopped");
        // Handlers run in the order they were added. The handler from
        // ConfigureHostApplicationLifetime calls StopApplication on the host lifetime.
        Stopped?.Invoke();
        _contextLogger.Information("StopAsync complete");
    }

    /// <summary>
    /// Registers every service before the host is built. The settings helper, proxy manager and
    /// Chrome factory come first because the JWT step near the end reads the settings helper. The
    /// caller's configureServices hook runs last, so its registrations follow all the built-in
    /// ones.
    /// </summary>
    private void AddAndConfigureServices()
    {
        _services.AddHttpContextAccessor();

        // Registers this instance, so the container hands out the same builder that holds the
        // shared state and events.
        _services.AddSingleton(this);

        LicensingServices();

        InitSettingsHelper();
        InitProxyServer();
        InitChromeProcess();

        HostedServiceOptions();
        HostedServices();

        _services.AddSingleton(_options.ConnectionStringBuilder);
        _services.AddSingleton(_options.CrawlerLimitsClient);
        _services.AddSingleton(_options as IApplicationBuilderOptions);
        _services.AddTransient<ProxyChecker>();
        // A singleton, so StopApplicationGracefullyAsync resolves the same controller instance
        // that the rest of the application uses.
        _services.AddSingleton<IAuditBackgroundServiceController, AuditSchedulerHostedController>();

        // The wake lock is optional and is registered only when the options supply one.
        if (_options.AuditWakeLock is not null)
        {
            _services.AddSingleton(_options.AuditWakeLock);
        }

        _services.AddSingleton<IApplicationController, ApplicationController>();

        _services.AddSingleton<IUrlListExtractorBackgroundServiceController, UrlListExtractorExtractorBackgroundServiceController>();

        _services.AddSingleton<IMachineIdProvider, SettingsMachineIdProvider>();
        // The lambda reads _relaySession each time it is called, so this provider can be
        // registered now even though the session is created only after the host is built.
        _services.AddSingleton<IRelayInstallationIdProvider>(
            new RelayInstallationIdProvider(() => _relaySession));

        // Secrets and local sockets remain in the desktop process. Pipeline code receives
        // only typed work that the desktop has already authorised for a cloud subscription.
        // The Relay session is created after the host is built; bind it lazily so SignalR
        // can be constructed before it.
        _services.AddSingleton<IDesktopRelaySessionCoordinator>(
            new DeferredRelaySessionCoordinator(() => _relaySession));

        RegisterMcpPortAccessor();
        HealthChecksService();
        DesktopDataProtectionService();
        SignalRService();
        FormOptionsService();
        LoggingServices();
        CorsService();
        ResponseCompressionService();
        WebExceptionServices();
        JwtAuthenticationService();
        _services.AddCorrelationIdService();
        // Uses the options' API secret key as the SecretKeyPolicy requirement.
        AddSecretKeyAuthorization<SecretKeyHandler>();
        AddControllersFromAssemblies(_options.ControllersAssemblies);

        // Kestrel's callback runs when the server options are built, not now, so the fields it
        // reads only need to be set by then.
        KestrelService();

        _configureServices?.Invoke(_services, _builder.Configuration);
    }

    /// <summary>
    /// Registers the single Loki logger under both Serilog.ILogger and ILokiLogger. It also clears
    /// the default logging providers, so Microsoft.Extensions.Logging output goes only through the
    /// Serilog provider that wraps it.
    /// </summary>
    private void LoggingServices()
    {
        _services.AddSingleton((Serilog.ILogger)_logger);
        _services.AddSingleton<ILokiLogger>(_logger);
        _services.AddSingleton<IAuditLokiLogger>(_options.AuditLogger);

        _builder.Logging.ClearProviders();
        _builder.Logging.AddProvider(new SerilogLoggerProvider(_logger));
    }

    private void DalrotixConfigService()
    {
        _services.AddSingleton(_dalrotixConfig);
    }

    /// <summary>
    /// The directories are created before they are registered. The database and settings files are
    /// written inside the data directory later in construction.
    /// </summary>
    private void DataDirectoriesService()
    {
        _dalrotixConfig.DataDirectories.CreateDirectories();

        _services.AddSingleton<IDataDirectories>(_dalrotixConfig.DataDirectories);
    }

    /// <summary>
    /// The server pings every 10 seconds and drops a client it has not heard from in 60 seconds.
    /// The handshake must finish within 10 seconds. Each client may have up to 50 hub invocations
    /// in flight at once.
    /// </summary>
    private void SignalRService()
    {
        _services.AddSignalR(options =>
        {
            options.ClientTimeoutInterval = TimeSpan.FromSeconds(60);

            options.KeepAliveInterval = TimeSpan.FromSeconds(10);

            options.EnableDetailedErrors = true;

            options.HandshakeTimeout = TimeSpan.FromSeconds(10);

            options.EnableDetailedErrors = true;

            options.MaximumParallelInvocationsPerClient = 50;
        });

        // A singleton, so every hub connection shares the same ExporterTaskManager.
        _services.AddSingleton<ExporterTaskManager>();
    }

    private void HealthChecksService()
    {
        _services.AddHealthChecks();
    }

    /// <summary>
    /// Desktop only. Points data protection at a DataProtection-Keys folder under the data
    /// directories, the same folder that GetProtectedSettingsStore passes to its standalone
    /// provider, and registers the relay enrollment protector and store.
    /// </summary>
    private void DesktopDataProtectionService()
    {
        if (_isCloud)
        {
            return;
        }

        var keyDirectory = new DirectoryInfo(
            _dalrotixConfig.DataDirectories.InitDirectory("DataProtection-Keys"));

        _services.AddDalrotixDataProtection(keyDirectory);
        _services.AddSingleton<RelayInstallationEnrollmentProtector>();
        _services.AddSingleton<RelayInstallationEnrollmentStore>();
    }

    /// <summary>
    /// Desktop only. Resolves the MCP bearer key into settings through the protected store, with
    /// GenerateSigningKey passed as the generator. A ProtectedSettingException is logged as a
    /// warning and any other failure as an error. Neither one stops startup, so the install then
    /// runs without a working MCP binding.
    /// </summary>
    private void ResolveProtectedSettings(Settings settings)
    {
        if (_isCloud)
        {
            return;
        }

        try
        {
            GetProtectedSettingsStore()
                .Resolve(ProtectedSettings.McpBearerKey, settings, JwtKeyHelper.GenerateSigningKey);
        }
        catch (ProtectedSettingException ex)
        {
            _contextLogger.Warning(
                ex,
                "{SettingName} could not be decrypted. The Data Protection key ring is missing or corrupt; " +
                    "this machine's MCP binding must be re-enrolled",
                ex.SettingName
            );
        }
        catch (Exception ex)
        {
            _contextLogger.Error(
                ex,
                "{SettingName} could not be resolved; this machine's MCP binding will not work " +
                    "until the cause is fixed",
                ProtectedSettings.McpBearerKey
            );
        }
    }

    private void LicensingServices()
    {
        _services.AddSingleton(_options.LicenseClient);
        _services.AddSingleton(_options.LicenseClientContext);
    }

    /// <summary>
    /// GlobalExceptionHandler is used by the UseExceptionHandler call in the pipeline, and
    /// AddProblemDetails lets that middleware write problem-details responses.
    /// </summary>
    private void WebExceptionServices()
    {
        _services.AddExceptionHandler<GlobalExceptionHandler>();
        _services.AddProblemDetails();
    }

    private void CorsService()
    {
        AddBrowserCors(_services, _builder.Configuration, _isCloud);
    }

    /// <summary>
    ///     Origin allowlist shared by the desktop host and the cloud host. Cloud reads
    ///     its origins from configuration; any origin outside it is denied. Desktop
    ///     keeps allow-any because it serves only the operator's own machine. Must run
    ///     before <see cref="WebApplication.UseCors" />.
    /// </summary>
    public static void AddBrowserCors(
        IServiceCollection services,
        IConfiguration configuration,
        bool isCloud)
    {
        // Reads the origins array, for example Cors:AllowedOrigins:0. A missing section yields an
        // empty array instead of null, so the Length checks below never see null.
        var origins = configuration.GetSection("Cors:AllowedOrigins").Get<string[]>()
            ?? Array.Empty<string>();

        services.AddCors(options =>
        {
            // Named policy used by UseCors and RequireCors in the pipeline, and it does not allow
            // credentials. In the cloud with no configured origins, no origin is added, so
            // cross-origin requests get no CORS allowance.
            options.AddPolicy("AllowEverything", policy =>
            {
                policy.AllowAnyHeader().AllowAnyMethod().WithExposedHeaders(["X-Correlation-Id"]);

                if (isCloud)
                {
                    if (origins.Length != 0)
                    {
                        policy.WithOrigins(origins);
                    }

                    // Else: no origins configured, so nothing is allowed.
                }
                else
                {
                    // Desktop accepts every origin under this policy.
                    policy.AllowAnyOrigin().SetIsOriginAllowed(_ => true);
                }
            });

            // The default policy is the one the SignalR endpoints resolve; it allows
            // credentials, so origins are matched explicitly rather than with a wildcard.
            options.AddDefaultPolicy(policy =>
            {
                // This policy allows credentials, so the desktop branch accepts origins through a
                // predicate that returns true for each one.
                policy.AllowAnyHeader().AllowAnyMethod().AllowCredentials().WithExposedHeaders(["X-Correlation-Id"]);

                if (isCloud)
                {
                    if (origins.Length != 0)
                    {
                        policy.WithOrigins(origins);
                    }
                }
                else
                {
                    policy.SetIsOriginAllowed(_ => true);
                }
            });
        });
    }

    /// <summary>
    /// EnableForHttps is false, so responses to HTTPS requests are left uncompressed. Brotli is
    /// added before Gzip and so comes first in the provider list.
    /// </summary>
    private void ResponseCompressionService()
    {
        _services.AddResponseCompression(options =>
        {
            options.EnableForHttps = false;
            options.Providers.Add<BrotliCompressionProvider>();
            options.Providers.Add<GzipCompressionProvider>();
        });
    }

    /// <summary>
    /// Desktop wrapper that passes the options' API secret key to the shared registration.
    /// </summary>
    private void AddSecretKeyAuthorization<TSecretKeyHandler>()
        where TSecretKeyHandler : class, IAuthorizationHandler
    {
        AddBrowserAuthorization<TSecretKeyHandler>(_services, _options.ApiSecretKey);
    }

    /// <summary>
    ///     Registers the browser-to-host API key authorization. Shared by the desktop
    ///     and cloud hosts; the secret handler is supplied to name it in policies.
    /// </summary>
    public static void AddBrowserAuthorization<TSecretKeyHandler>(
        IServiceCollection services,
        string apiSecretKey)
        where TSecretKeyHandler : class, IAuthorizationHandler
    {
        // A transient handler registered as IAuthorizationHandler, so it is consulted for the
        // SecretKeyRequirement whenever the policy is evaluated.
        services.AddTransient<IAuthorizationHandler, TSecretKeyHandler>();

        services.AddAuthorization(authConfig =>
        {
            // The requirement carries a list holding just this one key. A null key still produces
            // a one-element list.
            var requirement = new List<string> { apiSecretKey };

            var policy = new AuthorizationPolicyBuilder().AddRequirements(
                new SecretKeyRequirement(requirement)).Build();

            authConfig.AddPolicy("SecretKeyPolicy", policy);
        });
    }

    /// <summary>
    /// Resolves the signing key, stores it on the config and through SaveJwtKey, and on desktop
    /// builds a key ring that can also accept the superseded machine-id key. The token-validated
    /// callback hands the signing key of each validated token to RetireLegacyJwtKeyIfProven.
    /// </summary>
    private void JwtAuthenticationService()
    {
        var jwtKey = ResolveJwtSigningKey();

        _dalrotixConfig.JwtKey = jwtKey;

        JwtKeyHelper.SaveJwtKey(jwtKey);

        // The key ring exists only on desktop. Elsewhere it is null, and only the single
        // IssuerSigningKey is used.
        DesktopJwtKeyRing keyRing = _dalrotixConfig.IsDesktop
            ? CreateDesktopJwtKeyRing(jwtKey)
            : null;

        AddBrowserAuthentication(
            _services,
            jwtKey,
            keyRing,
            key => RetireLegacyJwtKeyIfProven(keyRing, key));
    }

    /// <summary>
    ///     Registers browser JSON Web Token authentication. The host key stays secret;
    ///     the optional issuer resolver verifies whichever accepted key signed a token.
    /// </summary>
    public static void AddBrowserAuthentication(
        IServiceCollection services,
        string jwtKey,
        DesktopJwtKeyRing keyRing = null,
        Action<SecurityKey> tokenValidated = null)
    {
        // Makes JWT bearer the default scheme for authentication, challenge and overall use, so
        // UseAuthentication validates bearer tokens without a scheme being named.
        services
            .AddAuthentication(options =>
            {
                options.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                options.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
                options.DefaultScheme = JwtBearerDefaults.AuthenticationScheme;
            })
            .AddJwtBearer(
                options =>
                {
                    // Metadata over plain HTTP is allowed. Issuer, audience, lifetime and signing
                    // key are all validated. With a zero ClockSkew, a token is rejected from the
                    // instant its expiry passes instead of after the default five-minute grace.
                    options.RequireHttpsMetadata = false;
                    options.SaveToken = true;
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidIssuer = "Dalrotix",
                        ValidAudience = "User",
                        IssuerSigningKey = JwtKeyHelper.CreateSigningKey(jwtKey),
                        ValidateIssuer = true,
                        ValidateAudience = true,
                        ValidateLifetime = true,
                        ValidateIssuerSigningKey = true,
                        ClockSkew = TimeSpan.Zero
                    };

                    // With a key ring, the resolver returns the ring's accepted keys for every
                    // token, so validation tries those keys rather than only IssuerSigningKey.
                    if (keyRing is not null)
                    {
                        options.TokenValidationParameters.IssuerSigningKeyResolver =
                            (_, _, _, _) => keyRing.AcceptedKeys();
                    }

                    options.Events = new JwtBearerEvents
                    {
                        // Allow JWT from query string for SignalR
                        OnMessageReceived = context =>
                        {
                            // A token found the usual way, from the Authorization header, takes
                            // precedence. The query parameter named token is used only when none
                            // was found.
                            if (string.IsNullOrEmpty(context.Token) && context.Request.Query.ContainsKey("token"))
                            {
                                context.Token = context.Request.Query["token"];
                            }

                            return Task.CompletedTask;
                        },
                        OnTokenValidated = context =>
                        {
                            // When the validated token carries no signing key, the callback
                            // receives null.
                            tokenValidated?.Invoke(context.SecurityToken?.SigningKey);
                            return Task.CompletedTask;
                        }
                    };
                }
            );
    }

    /// <summary>
    /// Outside desktop, a fresh key is generated for each process, so tokens do not survive a
    /// restart. On desktop the key is read through the protected settings store. If that throws, a
    /// run-only key is generated, the error is logged and startup continues.
    /// </summary>
    private string ResolveJwtSigningKey()
    {
        if (!_dalrotixConfig.IsDesktop)
        {
            // Cloud mints a per-process key.
            return JwtKeyHelper.GenerateJwtKey();
        }

        try
        {
            return GetProtectedSettingsStore()
                .Resolve(
                    ProtectedSettings.JwtSigningKey,
                    _settingsHelper.Settings,
                    JwtKeyHelper.GenerateSigningKey
                );
        }
        catch (Exception ex)
        {
            _contextLogger.Error(
                ex,
                "{SettingName} could not be read; falling back to a key that lasts only this run, " +
                    "so every token issued now stops working at the next restart",
                ProtectedSettings.JwtSigningKey
            );

            return JwtKeyHelper.GenerateSigningKey();
        }
    }

    /// <summary>
    /// Builds the store lazily and caches it. The container that owns the standalone provider is
    /// kept so StopAsync can dispose it. It needs _settingsHelper, so it can run only after
    /// InitSettingsHelper.
    /// </summary>
    private ProtectedSettingsStore GetProtectedSettingsStore()
    {
        if (_protectedSettingsStore is not null)
        {
            return _protectedSettingsStore;
        }

        var (dataProtectionProvider, container) =
            DataProtectionConfigurator.CreateStandaloneProvider(
                new DirectoryInfo(
                    _dalrotixConfig.DataDirectories.InitDirectory("DataProtection-Keys")
                )
            );

        _protectedSettingsContainer = container;
        _protectedSettingsStore = new ProtectedSettingsStore(
            _settingsHelper,
            new ProtectedSettingProtector(dataProtectionProvider),
            _logger
        );

        return _protectedSettingsStore;
    }

    /// <summary>
    ///     Computes the previous stable machine-id fingerprint once and builds
    ///     the bounded desktop JWT key ring.
    /// </summary>
    private DesktopJwtKeyRing CreateDesktopJwtKeyRing(string jwtKey)
    {
        // The legacy key is the machine id. It is computed only when UserId is above zero, so a
        // null, zero or negative id leaves it null.
        var settings = _settingsHelper.Settings;
        string legacyJwtKey = null;

        // Only an install with a user account can have minted a machine-id token.
        if (settings.UserId is > 0)
        {
            try
            {
                // A failure here is logged and leaves legacyJwtKey null, and ForDesktop receives
                // it as it is.
                legacyJwtKey = _options.LicenseClient.GenerateMachineId();
            }
            catch (Exception ex)
            {
                _contextLogger.Warning(
                    ex,
                    "The superseded machine-id signing key is unavailable for {UserId}",
                    settings.UserId
                );
            }
        }

        var keyRing = DesktopJwtKeyRing.ForDesktop(jwtKey, legacyJwtKey, settings);

        _contextLogger.Information(
            "Desktop JSON Web Tokens are signed with the generated key. "
                + "Superseded machine-id key still accepted: {AcceptsLegacyKey} "
                + "(accepted until {LegacyKeyAcceptedUntil:u})",
            keyRing.AcceptsLegacyKey,
            DesktopJwtKeyRing.LegacyKeyAcceptedUntilUtc
        );

        return keyRing;
    }

    /// <summary>
    /// Called for each validated token. Nothing happens when there is no ring or when
    /// NoteValidatedToken returns false. Otherwise RetireLegacyJwtKey persists the retirement, and
    /// only when that returns true are the cached flag set and the warning logged.
    /// </summary>
    private void RetireLegacyJwtKeyIfProven(
        DesktopJwtKeyRing keyRing,
        SecurityKey signingKey)
    {
        if (keyRing is null || !keyRing.NoteValidatedToken(signingKey))
        {
            return;
        }

        if (_settingsHelper.RetireLegacyJwtKey())
        {
            // Keep the singleton's in-memory cache coherent with the stored flag.
            _settingsHelper.Settings.LegacyJwtKeyRetired = true;

            _contextLogger.Warning(
                "This installation now holds a token signed with the current key; the " +
                    "superseded machine-id key is no longer accepted"
            );
        }
    }

    /// <summary>
    /// Any single form value may be up to int.MaxValue characters, and a multipart body may be up
    /// to TenGb, which is 30 GiB.
    /// </summary>
    private void FormOptionsService()
    {
        _services.Configure<FormOptions>(x =>
        {
            x.ValueLengthLimit = int.MaxValue;

            x.MultipartBodyLengthLimit = TenGb;
        });
    }

    /// <summary>
    /// Both modes listen on the same port, 10401 unless KestrelPortOverride is set. The cloud binds
    /// every interface, desktop binds loopback only, and both then add the MCP listener on its own
    /// port. MaxRequestBodySize matches the multipart limit, so Kestrel does not cut off a body the
    /// form reader would accept.
    /// </summary>
    private void KestrelService()
    {
        _builder.WebHost.UseKestrel((_, options) =>
        {
            options.Limits.MaxRequestBodySize = TenGb;

            // The cloud listens on all interfaces, while the desktop listens on localhost only.
            // Both use port 10401 unless options override it, matching the port passed to the relay.
            var kestrelPort = _options.KestrelPortOverride ?? 10401;

            if (_isCloud)
            {
                options.ListenAnyIP(
                    kestrelPort,
                    listenOptions =>
                    {
                        // The listenOptions callback only logs the address and changes no listen
                        // option.
                        _contextLogger.Warning("Setting up kestrel to listen to {Address}", $"http://0.0.0.0:{kestrelPort}");
                    }
                );
            }
            else
            {
                options.ListenLocalhost(
                    kestrelPort,
                    listenOptions =>
                    {
                        _contextLogger.Warning("Setting up kestrel to listen to {Localhost}", $"http://localhost:{kestrelPort}");
                    }
                );
            }

            ConfigureMcpListener(options);
        });
    }

    /// <summary>
    ///     Registers the <see cref="McpPortAccessor" /> the MCP routing guard reads
    ///     the bound proof port from, for the desktop and cloud runtime models.
    /// </summary>
    private void RegisterMcpPortAccessor()
    {
        // Uses the same Desktop-or-Docker test and the same port resolution as
        // ConfigureMcpListener, so the accessor is registered exactly when that listener is bound.
        // The two checks must stay in step.
        var applicationType = _dalrotixConfig.ApplicationType;

        var mcpAvailable =
            applicationType == ApplicationType.Desktop ||
            applicationType == ApplicationType.Docker;

        if (!mcpAvailable)
        {
            return;
        }

        var port = _options.McpPortOverride ?? DefaultMcpPort;

        _services.AddSingleton(new McpPortAccessor(port));
    }

    /// <summary>
    ///     Adds the dedicated MCP loopback listener on its own port, so MCP never shares
    ///     a socket with the HTTP/SignalR surface. Desktop and cloud only. Both stacks
    ///     are bound so either 127.0.0.1 or ::1 reaches the same pipeline.
    /// </summary>
    private void ConfigureMcpListener(KestrelServerOptions options)
    {
        // Other application types get no MCP socket at all. This matches RegisterMcpPortAccessor,
        // which registers no accessor for them.
        var applicationType = _dalrotixConfig.ApplicationType;

        var mcpAvailable =
            applicationType == ApplicationType.Desktop ||
            applicationType == ApplicationType.Docker;

        if (!mcpAvailable)
        {
            return;
        }

        var port = _options.McpPortOverride ?? DefaultMcpPort;

        var loopbackAddresses = new[]
        {
            IPAddress.Loopback,
            IPAddress.IPv6Loopback,
        };

        foreach (var address in loopbackAddresses)
        {
            // A port collision here throws at startup, which is the safe failure: a
            // host that cannot bind its proof listener refuses to start rather than
            // serving the MCP surface from the wrong socket.
            options.Listen(address, port);
        }

        _contextLogger.Information("Setting up the MCP loopback listener on port {McpPort}", port);
    }

    /// <summary>
    /// An unhandled exception in any background service stops the whole host instead of being
    /// ignored. The host waits 5 seconds for hosted services during shutdown.
    /// </summary>
    private void HostedServiceOptions()
    {
        _services.Configure<HostOptions>(option =>
        {
            option.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.StopHost;

            option.ShutdownTimeout = TimeSpan.FromSeconds(GracefulApplicationShutdownTimeout);
        });
    }

    /// <summary>
    /// Audit scheduling, recurrent audit creation, URL list extraction, start-up maintenance and
    /// export deletion are registered in every mode. Licence checking and the Quartz job scheduler
    /// are added only on desktop.
    /// </summary>
    private void HostedServices()
    {
        AddHostedService<AuditSchedulerHostedService>();
        AddHostedService<RecurrentAuditCreationHostedService>();
        AddHostedService<UrlListExtractorBackgroundService>();
        AddHostedService<ApplicationStartMaintenanceHostedService>();
        AddHostedService<ExportDeletionHostedService>();

        _services.AddAuditDeletion();

        _services.AddAuditHouseKeeping(_dalrotixConfig);

        if (_dalrotixConfig.IsDesktop)
        {
            AddHostedService<LicenseCheckerBackgroundService>();

            DesktopJobScheduler();
        }
    }

    private void DesktopJobScheduler()
    {
        _services.AddDesktopQuartzJobScheduler(_dalrotixConfig, _options.Logger);
    }

    /// <summary>
    /// Registers THostedService as a singleton and points the hosted-service registration at that
    /// same singleton. Classes that inject the service therefore get the instance the host actually
    /// runs, not a second copy.
    /// </summary>
    private void AddHostedService<THostedService>() where THostedService : class, IHostedService
    {
        _services.AddHostedService<THostedService>(sp => sp.GetRequiredService<THostedService>());

        _services.AddSingleton<THostedService>();
    }

    /// <summary>
    /// Created eagerly so that the same instance is both registered and kept in the field for
    /// startup and shutdown.
    /// </summary>
    private void InitProxyServer()
    {
        _proxyServerManager = new ProxyServerManager(_logger);

        _services.AddSingleton<IProxyServerManager>(_proxyServerManager);
    }

    private void ConfigureProxyServer()
    {
        var settings = _settingsHelper.Settings;

        // LocalProxyStartup.Start receives the settings, the manager and a factory for new proxy
        // servers. The settings are saved only when it returns true.
        if (LocalProxyStartup.Start(
            settings,
            _proxyServerManager,
            () => new ProxyServer(_logger),
            _contextLogger
        ))
        {
            _settingsHelper.Save(settings);
        }
    }

    private void InitChromeProcess()
    {
        // The factory reads the field at resolution time because the manager is created later, in
        // ConfigureChromeProcess. Resolving it earlier would see the field still unset.
        _services.AddSingleton(_ => _chromeProcessManager);
    }

    private void ConfigureChromeProcess()
    {
        // Built with the settings that InitSettings has already completed and saved.
        _chromeProcessManager = new ChromeProcessManager(_logger, _dalrotixConfig, _settingsHelper.Settings);
        // Propagate the actual bound local-proxy port (0 = unproxied), sourced from the
        // ProxyServerManager, which is already constructed by the time this runs.
        _chromeProcessManager.SetLocalProxyPort(_proxyServerManager?.LocalProxyPort ?? 0);
    }

    private void DownloadAndStartChrome()
    {
        _chromeProcessManager.DownloadAndStart(false);
    }

    /// <summary>
    /// Runs during construction, before DownloadAndStartChrome starts a new browser.
    /// </summary>
    private void KillChromeOnStartup()
    {
        KillChrome();
    }

    /// <summary>
    /// Queues the kill on a thread-pool task and returns at once. A failure is logged as a warning
    /// inside the task and never reaches the caller.
    /// </summary>
    private void KillChrome()
    {
        Task.Run(
            () =>
            {
                try
                {
                    _contextLogger.Information("Killing Chrome]");
                    ChromeProcess.Kill(_logger);

                    _contextLogger.Information("Killed Chrome]");
                }
                catch (Exception ex)
                {
                    _contextLogger.Warning(
                        ex,
                        "Failed to kill the Chrome process for {SubscriptionLicenseId}",
                        _dalrotixConfig.SubscriptionLicenseId);
                }
            }
        );
    }

    private void AddHealthChecks()
    {
        // Liveness endpoint: GET /check returns 200 with the body ready, without running the
        // registered health checks.
        _webApplication.MapGet("/check", () => Results.Ok("ready"));
    }

    /// <summary>
    /// Order matters here. Correlation ids come first so every later component sees them. The
    /// desktop guards, forwarded headers and exception handling follow, then the caller's init
    /// hook, the cloud static UI, routing, CORS, WebSockets, and the health and metrics endpoints.
    /// Authentication, request logging and authorization come next, then the hub and controller
    /// endpoints, and last the caller's post hook.
    /// </summary>
    private void BuildWebApplicationMiddleware()
    {
        _webApplication.UseMiddleware<CorrelationIdMiddleware>();

        // Local desktop ports must not serve requests that arrive through the tunnel:
        // refuse those at the shared middleware boundary before feature routes,
        // health/metrics, static UI or tunnel-support handling can observe them.
        if (!_isCloud)
        {
            // The desktop guards run before UseForwardedHeaders, so they see the connection's own
            // remote address and scheme, not values rewritten from X-Forwarded headers.
            _webApplication.UseMiddleware<DesktopTunnelGuard>();

            // Host-side Relay admission decision, placed before product handlers.
            _webApplication.UseMiddleware<RelayProofGuard>();

            // Configuration only: enabled through the client IP guard setting.
            if (_dalrotixConfig.EnableRelayClientIpGuard)
            {
                // Added only when EnableRelayClientIpGuard is true in the configuration.
                _webApplication.UseMiddleware<RelayClientIpGuard>();
            }
        }

        // Runs in both modes, ahead of routing and authentication.
        _webApplication.UseMiddleware<McpMalformedRequestGuard>();

        // Honours X-Forwarded-For and X-Forwarded-Proto. On desktop the options keep their default
        // known networks and proxies.
        var forwardedHeadersOptions = new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto,
        };

        if (_isCloud)
        {
            ConfigureCloudForwardedHeaderTrust(forwardedHeadersOptions);
        }

        _webApplication.UseForwardedHeaders(forwardedHeadersOptions);

        // The empty options callback leaves the handling to the registered GlobalExceptionHandler
        // and the problem-details service.
        _webApplication.UseExceptionHandler(options => { });

        // The caller's hook runs before routing, so any middleware it adds sees requests before an
        // endpoint is selected.
        _initWebApplication?.Invoke(_webApplication);

        if (_dalrotixConfig.IsCloud)
        {
            // Cloud only. Static files are served before UseRouting, so matching files are
            // answered without reaching endpoint routing.
            DalrotixUiFileConfigurations();
        }

        _webApplication.UseRouting();

        // UseCors sits after UseRouting and before authentication, which lets the per-endpoint
        // RequireCors policies below take effect.
        _webApplication.UseCors("AllowEverything");

        _webApplication.UseWebSockets();

        AddHealthChecks();

        ApplicationHealthChecks();

        EnableDevelopmentFeatures();

        // MapStaticAssets is used only inside Docker.
        if (EnvironmentConfigurationHelper.IsDocker())
        {
            _webApplication.MapStaticAssets();
        }

        _webApplication.UseAuthentication();
        // Placed after UseAuthentication so the logging middleware sees the authenticated user.
        // Its bool argument is true on desktop, or in production or staging.
        _webApplication.UseMiddleware<UserRequestLoggingMiddleware>(
            _dalrotixConfig.IsDesktop ||
            EnvironmentConfigurationHelper.IsProductionOrStaging()
        );

        _webApplication.UseAuthorization();

        // Tight single-connection heartbeat loop makes GrowingRateLimiter cycle tokens
        // even at limit:1000; scope the hub back to CORS + JWT + auth.
        _webApplication.MapHub<ExporterTaskHub>(
            "/exporterTaskHub",
            options =>
            {
                // Stateful reconnect lets a client that briefly loses its connection resume it and
                // receive the messages buffered meanwhile.
                options.AllowStatefulReconnects = true;
            }
        ).RequireCors("AllowEverything").DisableRateLimiting();

        // Heavy modal endpoints queue behind concurrency:1 against multi-GB audits;
        // rate limiting was the wrong tool.
        _webApplication.MapControllers().RequireCors("AllowEverything").DisableRateLimiting();

        // Runs last, so the caller can add middleware or endpoints after every built-in one.
        _postWebApplication?.Invoke(_webApplication);
    }

    /// <summary>
    ///     Scopes <see cref="ForwardedHeadersOptions.ForwardedHeaders"/> trust to the
    ///     proxy networks listed at <c>ForwardedHeaders:KnownNetworks</c>. When the
    ///     list is empty after validation, ASP.NET Core's loopback- and
    ///     private-subnet defaults are kept so a misconfiguration cannot silently
    ///     disable <c>X-Forwarded-For</c> continuity behind a real load balancer.
    ///     <see cref="ApplicationType.Docker"/> (the cloud) only; desktop already binds to
    ///     loopback.
    /// </summary>
    private void ConfigureCloudForwardedHeaderTrust(ForwardedHeadersOptions forwardedHeadersOptions)
    {
        // Collects the valid networks. Blank values are skipped silently, and unparseable values
        // are logged and skipped.
        var configured = new List<IPNetwork>();
        var networksSection = _builder.Configuration.GetSection(ForwardedHeadersKnownNetworksKey);

        foreach (var item in networksSection.GetChildren())
        {
            var raw = item.Value;
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            if (TryParseKnownNetwork(raw, out var network))
            {
                configured.Add(network);
                continue;
            }

            _contextLogger.Warning(
                "Ignoring invalid {ConfigKey} value {KnownNetwork}",
                ForwardedHeadersKnownNetworksKey,
                raw);
        }

        // With nothing valid, the options keep their built-in known networks and proxies, and the
        // method stops here.
        if (configured.Count == 0)
        {
            _contextLogger.Warning(
                "No cloud forwarded-header trusted networks configured at {ConfigKey}; using ASP.NET Core defaults.",
                ForwardedHeadersKnownNetworksKey);

            return;
        }

        forwardedHeadersOptions.KnownNetworks.Clear();
        forwardedHeadersOptions.KnownProxies.Clear();

        foreach (var network in configured)
        {
            forwardedHeadersOptions.KnownNetworks.Add(network);
        }
    }

    private static bool TryParseKnownNetwork(string value, out IPNetwork network)
    {
        network = null;

        // `IPNetwork.Contains` is family-strict (an IPv4 range never contains an
        // IPv6 address like ::1), so mixed-family lists need entries for both.
        // Only `IP/prefix` is accepted, e.g. `::1/128` or `127.0.0.1/32`.
        var parts = value.Split('/', 2, StringSplitOptions.TrimEntries);

        if (parts.Length != 2)
        {
            return false;
        }

        if (!IPAddress.TryParse(parts[0], out var address))
        {
            return false;
        }

        if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var prefixLength))
        {
            return false;
        }

        var maximumPrefixLength = address.GetAddressBytes().Length * 8;

        if (prefixLength < 0 || prefixLength > maximumPrefixLength)
        {
            return false;
        }

        network = new IPNetwork(address, prefixLength);
        return true;
    }

    private void ApplicationHealthChecks()
    {
        // /health/check runs every registered check, since the predicate accepts all of them, and
        // writes the result with the custom response writer. HTTP metrics are disabled for that
        // endpoint, and the Prometheus exporter is mounted at /metrics.
        _webApplication.MapHealthChecks(
            "/health/check",
            new HealthCheckOptions
            {
                Predicate = _ => true,
                ResponseWriter = HealthCheckExtensions.WriteResponse
            }
        ).DisableHttpMetrics();

        // Expose metrics in OpenMetrics format for Prometheus/Grafana
        _webApplication.UseHealthChecksPrometheusExporter("/metrics");
    }

    private void EnableDevelopmentFeatures()
    {
        // The developer exception page is added only in the Development environment.
        // GetEnvironmentName returns Development whenever the options report debugging.
        if (!_builder.Environment.IsDevelopment())
        {
            return;
        }

        _contextLogger.Warning("Startup: Development Environment Enabled");
        _webApplication.UseDeveloperExceptionPage();
    }

    private void AddControllersFromAssemblies(List<Assembly> controllersAssemblies)
    {
        AddBrowserControllers(_services, controllersAssemblies, _logger);
    }

    /// <summary>
    ///     Adds controllers from the given assemblies, with model-state errors logged
    ///     before the bad request response is produced. Shared by both hosts.
    /// </summary>
    public static void AddBrowserControllers(
        IServiceCollection services,
        List<Assembly> controllersAssemblies,
        Serilog.ILogger logger)
    {
        // HTTPS redirects are off, non-nullable reference types are not implicitly required, an
        // empty request body binds instead of failing, and the json format maps to
        // application/json.
        var mvcBuilder = services.AddControllers(options =>
        {
            options.RequireHttpsPermanent = false;

            options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;

            options.AllowEmptyInputInBodyModelBinding = true;

            options.FormatterMappings.SetMediaTypeMappingForFormat("json", "application/json");
        });

        foreach (var assembly in controllersAssemblies)
        {
            // Each assembly becomes an application part, and its controllers are registered as
            // services in the container. An empty list adds no parts.
            mvcBuilder.AddApplicationPart(assembly).AddControllersAsServices();
        }

        mvcBuilder.AddJsonOptions(options =>
        {
            DefaultJsonSerializerOptions.UpdateControllerJsonSerializerOptions(options.JsonSerializerOptions);
        });

        // PostConfigure runs after every Configure callback, including the one below from
        // ConfigureApiBehaviorOptions. So builtInFactory captured here is the
        // BadRequestObjectResult factory, and this wrapper logs each error before delegating to
        // it.
        services.PostConfigure<ApiBehaviorOptions>(options =>
        {
            var builtInFactory = options.InvalidModelStateResponseFactory;

            options.InvalidModelStateResponseFactory = context =>
            {
                var loggerWithContext = logger.ForContext("Path", context.HttpContext.Request.Path.Value);

                foreach (var (field, entry) in context.ModelState)
                foreach (var error in entry.Errors)
                {
                    // Masks the attempted value inside the message. With attempted value abc, the
                    // message The value 'abc' is not valid becomes The value '***' is not valid.
                    // An empty attempted value or an empty message leaves the message unchanged.
                    var sanitizedMessage = string.IsNullOrEmpty(entry.AttemptedValue) || string.IsNullOrEmpty(error.ErrorMessage)
                        ? error.ErrorMessage
                        : error.ErrorMessage.Replace(entry.AttemptedValue, "***", StringComparison.Ordinal);

                    // An error with an exception is logged together with it. Otherwise the masked
                    // message is logged, or a fixed note when the message is empty.
                    if (error.Exception is not null)
                    {
                        loggerWithContext.Warning(
                            error.Exception,
                            "Invalid model state for {ModelField}: {ErrorMessage}",
                            field,
                            sanitizedMessage
                        );
                    }
                    else if (!string.IsNullOrEmpty(sanitizedMessage))
                    {
                        loggerWithContext.Warning(
                            "Invalid model state for {ModelField}: {ErrorMessage}",
                            field,
                            sanitizedMessage
                        );
                    }
                    else
                    {
                        loggerWithContext.Warning(
                            "Invalid model state for {ModelField}: No Error Message!",
                            field
                        );
                    }
                }

                return builtInFactory(context);
            };
        });

        mvcBuilder.ConfigureApiBehaviorOptions(options =>
        {
            // This factory returns 400 with the model state as the body. It is the factory that
            // the post-configure step above wraps.
            options.InvalidModelStateResponseFactory = context =>
                new BadRequestObjectResult(context.ModelState);
        });
    }

    /// <summary>
    /// Cloud only. Serves the browser app from wwwroot/app, with server-dashboard.html as the
    /// default file, then the rest of wwwroot through a second static-file middleware. In both, the
    /// optional browserFileProvider may wrap the physical provider, and no-cache headers are sent.
    /// </summary>
    private void DalrotixUiFileConfigurations()
    {
        var contentRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot");

        var browserAppProvider = new PhysicalFileProvider(Path.Combine(contentRootPath, "app"));
        // When no wrapper is supplied, or the wrapper returns null, the physical provider is
        // served directly.
        var appProviderForServing = _browserFileProvider?.Invoke(browserAppProvider) ?? browserAppProvider;

        var fileServerOptions = new FileServerOptions
        {
            EnableDirectoryBrowsing = false,
            EnableDefaultFiles = true,
            FileProvider = appProviderForServing
        };

        fileServerOptions
            .StaticFileOptions.OnPrepareResponse = context =>
        {
            context.Context.Response.Headers.Append("Cache-Control", "no-cache, max-age=0");
            context.Context.Response.Headers.Append("Pragma", "no-cache");
            context.Context.Response.Headers.Append("Expires", "-1");
        };

        fileServerOptions
            .StaticFileOptions.FileProvider = appProviderForServing;

        // Files whose extensions are missing from the content-type table are still served.
        fileServerOptions
            .StaticFileOptions.ServeUnknownFileTypes = true;

        // A request for a directory, such as the root path, is answered with
        // server-dashboard.html.
        fileServerOptions
            .DefaultFilesOptions.DefaultFileNames = new List<string>() { "server-dashboard.html" };

        _webApplication.UseFileServer(fileServerOptions);

        var contentTypeProvider = new FileExtensionContentTypeProvider();

        // Maps .sb and .sbp to a binary content type in the table that is handed to
        // CloudFileProviders.
        contentTypeProvider.Mappings[".sb"] = "application/octet-stream";
        contentTypeProvider.Mappings[".sbp"] = "application/octet-stream";

        _webApplication.UseStaticFiles(
            new StaticFileOptions
            {
                OnPrepareResponse = SetNoCacheHeaders,
                ServeUnknownFileTypes = true,
                FileProvider = _browserFileProvider?.Invoke(new PhysicalFileProvider(contentRootPath))
                    ?? new PhysicalFileProvider(contentRootPath),
            }
        );

        CloudFileProviders(contentTypeProvider);
    }

    /// <summary>
    /// Creates providers over the data directory and over a freshly emptied PDF directory, and
    /// keeps them in fields. Neither provider is added to the pipeline.
    /// </summary>
    private void CloudFileProviders(FileExtensionContentTypeProvider contentTypeProvider)
    {
        var dataDirectoryPath = _dalrotixConfig.DataDirectories.DataDirectory;

        _dataDirectoryFileProvider = new PhysicalFileProvider(dataDirectoryPath);

        var pdfDirectory = CloudPdfReportCreator.BuildPdfDirectory(dataDirectoryPath);
        // Each cloud start deletes the PDFs generated before it.
        CleanAndCreateGeneratedPdfDirectory(pdfDirectory);

        _pdfDirectoryFileProvider = new PhysicalFileProvider(pdfDirectory);

        _contextLogger.Information("File providers created but NOT exposed via static files. Downloads now handled through SecureFileDownloadController with proper authorization.");
    }

    /// <summary>
    ///     Removes previously generated PDF reports and recreates the generated PDF folder.
    /// </summary>
    private void CleanAndCreateGeneratedPdfDirectory(string pdfDirectory)
    {
        // Deleting recursively and then recreating leaves an empty folder. Any IO or permission
        // failure is logged and swallowed, so startup continues even if the folder could not be
        // reset.
        try
        {
            if (Directory.Exists(pdfDirectory))
                Directory.Delete(pdfDirectory, recursive: true);
            Directory.CreateDirectory(pdfDirectory);
        }
        catch (Exception ex)
        {
            _contextLogger.Error(ex, "Error cleaning and creating generated PDF directory {FilePath}", pdfDirectory);
        }
    }

    private void SetNoCacheHeaders(StaticFileResponseContext context)
    {
        context.Context.Response.Headers.Append("Cache-Control", "no-cache, max-age=0");
        context.Context.Response.Headers.Append("Pragma", "no-cache");
        context.Context.Response.Headers.Append("Expires", "-1");
    }

    private void ConfigureHostApplicationLifetime()
    {
        // Logs the host start and stop. It also hooks Stopped, so the end of StopAsync asks the
        // host lifetime to stop the application.
        var applicationLifetime = _webApplication.Services.GetRequiredService<IHostApplicationLifetime>();

        applicationLifetime.ApplicationStarted.Register(() => _contextLogger.Information("Web service started."));
        applicationLifetime.ApplicationStopped.Register(() => _contextLogger.Information("Web service stopped."));

        Stopped += () =>
        {
            _contextLogger.Information("Application closing down Web service.");

            applicationLifetime.StopApplication();
        };
    }

    private void InitWebApplication()
    {
        // Builds the host, after which new registrations no longer affect it. The built provider
        // is then handed to StaticServiceProvider, and the later lookups through
        // StaticServiceProvider all come after this call.
        _webApplication = _builder.Build();

        StaticServiceProvider.Init(_webApplication.Services);
    }

    private WebApplicationBuilder InitWebApplicationBuilder()
    {
        //for local machine dev
        var localDevMachine = Environment.GetEnvironmentVariable("DALROTIX_LOCAL_DEV_MACHINE") == "true";

        var environmentName = GetEnvironmentName();

        WebApplicationOptions options;
        // The variable must be exactly true; True or 1 fall through to the platform test. Windows,
        // macOS or a local dev machine use the assembly full name and no explicit web root. Other
        // platforms set wwwroot as the web root and use the application assembly's short name on
        // desktop, or null otherwise.
        if ((OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()) || localDevMachine)
        {
            options = new WebApplicationOptions
            {
                ApplicationName = typeof(ApplicationBuilder).Assembly.FullName,
                ContentRootPath = AppDomain.CurrentDomain.BaseDirectory,
                EnvironmentName = environmentName
            };
        }
        else
        {
            options = new WebApplicationOptions
            {
                Args = null,
                ApplicationName = _dalrotixConfig.IsDesktop ? _options.ApplicationAssembly.GetName().Name : null,
                WebRootPath = "wwwroot",
                ContentRootPath = AppDomain.CurrentDomain.BaseDirectory,
                EnvironmentName = environmentName
            };
        }

        return WebApplication.CreateBuilder(options);
    }

    /// <summary>
    /// Debugging forces Development. Otherwise the helper's environment type maps to a name, and
    /// any type not listed becomes Production.
    /// </summary>
    private string GetEnvironmentName()
    {
        if (_options.IsDebugging)
        {
            return Environments.Development;
        }

        var environmentType = EnvironmentTypeHelper.GetEnvironmentType();

        return environmentType switch
        {
            EnvironmentType.Development => Environments.Development,
            EnvironmentType.Staging => Environments.Staging,
            EnvironmentType.Testing => "Testing",
            EnvironmentType.TestingDocker => "TestingDocker",
            EnvironmentType.QaTesting => "QaTesting",
            _ => Environments.Production,
        };
    }

    /// <summary>
    /// Applies process-wide settings once, before the database and service work later in the
    /// constructor.
    /// </summary>
    private void Initialize()
    {
        // Apply the Rebex licence before anything can load Rebex.
        RebexLicensing.EnsureApplied();

        // SQLite connection pooling leaks BEGIN TRANSACTION under concurrent load.
        SqliteDatabaseHelper.InitSqliteDefaults();

        LocaleConfigurator.SetNumberFormats(_logger);

        InitDefaultAppContextSwitches();

        InitDefaultLoggerEnrichments();

        ConfigureObjectPools();
    }

    /// <summary>
    /// Runtime-model-aware pool sizing. The pool is lazy, so constructing the
    /// builder options is early enough to choose the desktop memory-saving size.
    /// </summary>
    private void ConfigureObjectPools()
    {
        // The pool size depends on the application type. TryConfigureParsedUriPoolSize returns
        // false once the pool already exists, in which case the size it was created with stays.
        var poolSize = ObjectPoolRegistry.ParsedUriPoolSizeFor(_dalrotixConfig.ApplicationType);

        if (ObjectPoolRegistry.TryConfigureParsedUriPoolSize(poolSize))
        {
            return;
        }

        // The pool is lazy; this only fires if something resolved it before host construction.
        // Keep the warning rare while still actionable.
        _contextLogger.Warning(
            "ParsedUri pool was created before startup configured it; keeping {ActualPoolSize} instead of {RequestedPoolSize}",
            ObjectPoolRegistry.ParsedUriPoolMaximumRetained,
            poolSize);
    }

    private static void InitDefaultAppContextSwitches()
    {
    }

    private void InitDefaultLoggerEnrichments()
    {
        _contextLogger.Information("Enriching Log with Default Enrichments");

        // Adds ApplicationType as a global logger property, so log entries from then on carry the
        // runtime model.
        _logger.AddGlobalEnrichProperty("ApplicationType", _dalrotixConfig.ApplicationType.ToString());
    }

    private void InitAndLoadLicenseContext()
    {
        // The settings helper is bound to the licence context before LoadLicense and
        // SyncAndSaveSubscriptionLicense are called.
        _settingsHelper.BindLicenseContext(_options.LicenseClientContext);
        _options.LicenseClientContext.LoadLicense();
        _options.LicenseClientContext.SyncAndSaveSubscriptionLicense(false);
    }

    private void InitSettingsHelper()
    {
        // The settings store is a separate SQLite file, Dalrotix.sb, in the data directory.
        var dataSource = Path.Combine(_options.DalrotixConfig.DataDirectories.DataDirectory, "Dalrotix.sb");

        // ReadWriteCreate creates the settings file when it is missing. Pooling is off, so the
        // helper's connection is a dedicated one rather than one taken from a pool.
        var connectionStringBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = dataSource,
            Mode = SqliteOpenMode.ReadWriteCreate,
            // SettingsHelper holds one shared connection from startup on, and the license
            // client binds to that same instance, so pooling is not used.
            Pooling = false,
            Cache = SqliteCacheMode.Default,
            // Wait up to 60s on a locked file rather than failing after the 5s default.
            DefaultTimeout = 60000,
            BrowsableConnectionString = true,
        };

        // Registered as a singleton right after creation, so every consumer shares this helper.
        _settingsHelper = new SettingsHelper(connectionStringBuilder.ConnectionString, _logger);

        _services.AddSingleton(_settingsHelper);
    }

    /// <summary>
    ///     Merges current Chrome defaults into <see cref="Settings.CustomUserAgents" />
    ///     for the current Chrome build, using the user agents already stored.
    /// </summary>
    internal static void LoadUserAgents(
        Settings settings,
        Func<IReadOnlyCollection<UserAgent>> fetchStoredUserAgents,
        Serilog.ILogger logger)
    {
        // Passes the current Chrome build id, so defaults are merged for that build. Stored user
        // agents come through the delegate, which InitSettings supplies.
        UserAgentFixer.Load(
            settings,
            ChromeBuildId.Value,
            fetchStoredUserAgents,
            logger);
    }

    /// <summary>
    /// Fills in missing settings, stamps the version and install date, resolves protected settings
    /// and saves once at the end. The whole body is inside one try, so any exception skips the
    /// Save, is logged, and construction continues.
    /// </summary>
    private void InitSettings()
    {
        try
        {
            var settings = _settingsHelper.Settings;

            settings.SetupDefaults();

            // A stored id below 1 counts as unset and takes the config's subscription id.
            if (settings.SubscriptionLicenseId < 1)
            {
                settings.SubscriptionLicenseId = _dalrotixConfig.SubscriptionLicenseId;
            }

            var version = Assembly.GetAssembly(typeof(ApplicationBuilder)).GetName().Version;

            settings.CustomerVersion = $"{version.Major}.{version.Minor}.{version.Build}";
            settings.TruncatedVersion = $"{version.Major}.{version.Minor}";

            var fileVersion = ApplicationVersionExtensions.GetFileVersion()
                ?.ProductVersion ?? version.ToString();

            // On a fresh install ProductVersion is empty, so this block and the next one both run:
            // the date is set twice and both warnings are logged. On an upgrade only the next
            // block runs, and an unchanged version runs neither.
            if (string.IsNullOrEmpty(settings.ProductVersion))
            {
                settings.ProductVersionInstallDate = DateTime.Now;

                _contextLogger.Warning(
                    "Installation Date: Initial date set for {FileVersion}.",
                    fileVersion
                );
            }

            if (settings.ProductVersion != fileVersion)
            {
                settings.ProductVersionInstallDate = DateTime.Now;

                _contextLogger.Warning("Installation Date: Dalrotix {FileVersion} Installed", fileVersion);
            }

            settings.ProductVersion = fileVersion;

            LoadUserAgents(settings, UserAgentFixer.FetchStoredUserAgents, _logger);

            // A machine id is generated on every start but stored only when none is saved, so an
            // existing id is kept.
            var machineId = _options.LicenseClient.GenerateMachineId();

            if (string.IsNullOrEmpty(settings.MachineId))
            {
                _contextLogger.Warning("Setting MachineId: {MachineId}", machineId);

                settings.MachineId = machineId;
            }

            if (string.IsNullOrEmpty(settings.MachineName))
            {
                settings.MachineName = Environment.MachineName;
            }

            if (string.IsNullOrEmpty(settings.WebhookSecretKey))
            {
                // Defaults to the stored machine id in upper case.
                settings.WebhookSecretKey = settings.MachineId.ToUpper();
            }

            // Runs after MachineId is filled and before Save, so whatever it writes into settings
            // is saved with the rest.
            ResolveProtectedSettings(settings);

            if (string.IsNullOrEmpty(settings.DataDirectoryPath))
            {
                settings.DataDirectoryPath = _dalrotixConfig.DataDirectories.DataDirectory;
            }

            // An empty audit directory takes the data directory. A directory that is set but not
            // writable is kept and only logged.
            if (string.IsNullOrEmpty(settings.AuditDataDirectory))
            {
                settings.AuditDataDirectory = _dalrotixConfig.DataDirectories.DataDirectory;
            }
            else if (!DirectoryManager.IsWritable(settings.AuditDataDirectory))
            {
                // NOTE: do NOT clear AuditDataDirectory here. The audit-data root
                // drives validation, backups and audit folder selection.
                _contextLogger.Warning(
                    "The configured audit data directory {AuditDataDirectory} is not writable. " +
                    "New projects will fall back to {FallbackDataDirectory} until it is " +
                    "fixed in Settings -> Data.",
                    settings.AuditDataDirectory,
                    _dalrotixConfig.DataDirectories.DataDirectory);
            }

            if (string.IsNullOrEmpty(settings.DefaultAcceptLanguage))
            {
                settings.DefaultAcceptLanguage = "en-GB";
            }

            // The culture name is lowered, for example en-US becomes en-us. The invariant
            // culture's empty name yields an empty string.
            settings.Locale = Thread.CurrentThread.CurrentCulture.Name.ToLower();

            settings.LogFileDirectory = _dalrotixConfig.DataDirectories.LogsDirectory;

            // Cloud only. Ensures an Admin server key exists and copies it into AdminSecretKey.
            // First throws if no key is named exactly Admin, and the catch below logs that.
            if (_dalrotixConfig.IsCloud)
            {
                settings.AddAdminSecretKeyIfMissing();

                settings.AdminSecretKey = settings.ServerKeys.First(k => k.Name.Equals("Admin", StringComparison.Ordinal)).Key;

                settings.ServerIpAddress = _dalrotixConfig.PublicIpAddress;
            }

            _settingsHelper.Save(settings);
        }
        catch (Exception ex)
        {
            _contextLogger.Error(ex, "Error initializing settings for {SubscriptionLicenseId}", _dalrotixConfig.SubscriptionLicenseId);
        }
    }

    private void LogDirectories()
    {
        _contextLogger.Information(
            "Directories: DataDirectory {DataDirectory}, ArchiveDirectory {ArchiveDirectory}, TempDirectory {TempDirectory}, LogsDirectory {LogsDirectory}, BrowserDirectory {BrowserDirectory}",
            _dalrotixConfig.DataDirectories.DataDirectory,
            _dalrotixConfig.DataDirectories.ArchiveDirectory,
            _dalrotixConfig.DataDirectories.TempDirectory,
            _dalrotixConfig.DataDirectories.LogsDirectory,
            _dalrotixConfig.DataDirectories.BrowserDirectory);
    }

    /// <summary>
    /// Ensures the main SQLite file exists with restricted permissions, opens a writeable session,
    /// migrates it, builds indexes and seeds the user-agent presets, then registers the session. A
    /// failure during migration or seeding is rethrown with the path attached, so construction
    /// fails.
    /// </summary>
    private void InitMainDatabaseSession()
    {
        var databasePath = MainDatabaseSession.DatabaseFilePath(_dalrotixConfig.DataDirectories.DataDirectory);

        _contextLogger.Information("Database Path: {DatabasePath}", databasePath);

        if (!File.Exists(databasePath))
        {
            _contextLogger.Information("Creating Database File: {DatabasePath}", databasePath);
            // Creates an empty file and closes it at once through the using declaration.
            using var stream = File.Create(databasePath);
        }

#pragma warning disable CA1416
        // On desktop, access to the directory and the file is restricted to the owner before the
        // first connection opens.
        if (!_isCloud)
        {
            DataProtectionConfigurator.SetOwnerOnlyDatabasePermissions(
                new DirectoryInfo(_dalrotixConfig.DataDirectories.DataDirectory),
                new FileInfo(databasePath));
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            try
            {
                // Resets attributes such as read-only on Windows. Any failure is ignored.
                File.SetAttributes(databasePath, FileAttributes.Normal);
            }
            catch { }
        }
#pragma warning restore CA1416

        // Desktop: single writeable main DB; cloud keeps the pool model.
        var databaseSession = MainDatabaseSessionFactory.CreateWriteableSession(
            _dalrotixConfig.DataDirectories,
            _options.ConnectionStringBuilder,
            _logger);

        // Kept for UpgradeApplication, which the constructor calls right after this method.
        _mainDatabaseSessionConnectionString = databaseSession.ConnectionString;

        _contextLogger.Information("Database connection {DataSource}", _mainDatabaseSessionConnectionString);

        try
        {
            _contextLogger.Information("Creating Database Schema");

            databaseSession.Migrate();

            databaseSession.ExecuteCommand(new CreateIndexesCommand());

            // Seed the built-in user-agent presets now so pickers work without opening Settings.
            databaseSession.ExecuteCommand(new InitUserAgentBuilderCommand());

            // The migrations may have created new -wal / -shm files; tighten the directory again.
            if (!_isCloud)
            {
                DataProtectionConfigurator.SetOwnerOnlyDatabasePermissions(
                    new DirectoryInfo(_dalrotixConfig.DataDirectories.DataDirectory),
                    new FileInfo(databasePath));
            }
        }
        catch (Exception ex)
        {
            // The path is added to the exception's Data and rethrown with a bare throw, which
            // keeps the original stack trace. The session is then never registered.
            ex.Data["DatabasePath"] = databasePath;
            throw;
        }

        _services.AddSingleton<IMainDatabaseSession>(databaseSession);
    }

    private void UpgradeApplication()
    {
        if (string.IsNullOrEmpty(_mainDatabaseSessionConnectionString))
        {
            _contextLogger.Error("No database connection string for {SubscriptionLicenseId}", _dalrotixConfig.SubscriptionLicenseId);
            return;
        }

        _contextLogger.Information("Upgrading database paths {DataSource}", _mainDatabaseSessionConnectionString);

        // The upgrader is optional. When present, it receives the main database connection string.
        _options.Upgrader?.Upgrade(_mainDatabaseSessionConnectionString);
    }
}
