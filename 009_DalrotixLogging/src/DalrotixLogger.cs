/*
 * Builds and wraps a Serilog logger. CreateLogger checks the options, then BuilderLogger assembles
 * a configuration from them: a shared level switch, context and machine enrichment, source filters
 * and level overrides, and console, server and file sinks. The other factories skip the options
 * and build a bare, console-only or file-only logger with a fixed level. Only CreateLogger creates
 * the level switch, so SetTemporaryLogEventLevel and UpdateLogLevel have an effect only on loggers
 * made by CreateLogger. Machine details go into Serilog's process-wide global context, not into a
 * single logger.
 */
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Context;
using Serilog.Core;
using Serilog.Events;
using Serilog.Filters;
using Dalrotix.Common.Utilities;

namespace Dalrotix.Logging;


public class DalrotixLogger
{
    private readonly DalrotixLoggerOptions _options;
    private LoggingLevelSwitch _levelSwitch = null!;

    public ILogger Logger { get; internal set; } = null!;

    public DalrotixLoggerOptions Options => _options;

    public LoggingLevelSwitch LoggingLevelSwitch => _levelSwitch;

    private DalrotixLogger() { }
    /// <summary>
    /// Rejects null options, and rejects options with all three sinks disabled, because such a
    /// logger would write nowhere.
    /// </summary>
    private DalrotixLogger(DalrotixLoggerOptions options)
    {
        if (options is null)
        {
            throw new ArgumentException("DalrotixLoggerOptions is null");
        }

        if (options != null
            && !options.WriteToFile
            && !options.WriteToConsole
            && !options.WriteToServer)
        {
            throw new ArgumentException("No sinks enabled. You must enable at least one.");
        }

        _options = options;
    }

    public static DalrotixLogger CreateLogger(DalrotixLoggerOptions options)
    {
        var logger = new DalrotixLogger(options);
        // Logger is assigned here and also inside BuilderLogger, so both hold the same instance.
        logger.Logger = logger.BuilderLogger();
        return logger;
    }

    public static DalrotixLogger CreateEmptyLogger()
    {
        // The options and the level switch stay null here, so level changes on this instance do
        // nothing.
        return new DalrotixLogger()
        {
            Logger = new LoggerConfiguration().CreateLogger()
        };
    }

    public static DalrotixLogger CreatWithLogger(ILogger logger)
    {
        return new DalrotixLogger()
        {
            Logger = logger
        };
    }

    public static DalrotixLogger CreateConsoleLogger(LogEventLevel logEventLevel)
    {
        var dalrotixLogger = new DalrotixLogger();

        var loggerConfiguration = new LoggerConfiguration()
            .MinimumLevel.Is(logEventLevel)
            .WriteTo.Console();

        dalrotixLogger.Logger = loggerConfiguration.CreateLogger();
        return dalrotixLogger;
    }

    public static DalrotixLogger CreateFileLogger(LogEventLevel logEventLevel, string logFileDirectoryPath)
    {
        var dalrotixLogger = new DalrotixLogger();

        var loggerConfiguration = new LoggerConfiguration()
            .MinimumLevel.Is(logEventLevel);

        ConfigureFileLogs(loggerConfiguration, logEventLevel, logFileDirectoryPath);

        dalrotixLogger.Logger = loggerConfiguration.CreateLogger();
        return dalrotixLogger;
    }

    /// <summary>
    /// Builds the configured logger. The caller must have set _options, which the private
    /// constructor does for CreateLogger. Enrichers, the filter and the overrides are added before
    /// the sinks.
    /// </summary>
    private ILogger BuilderLogger()
    {

        if (_options is null)
        {
            throw new ArgumentException("DalrotixOptions is null");
        }

        var config = new LoggerConfiguration();

        // This one switch sets the global minimum level and is passed to the console sink and as
        // the control switch of the server sink, so changing its level affects every sink at once.
        _levelSwitch = new LoggingLevelSwitch(_options.MinimumLogLevel);
        config.MinimumLevel.ControlledBy(_levelSwitch);
            
        config.Enrich.FromGlobalLogContext().Enrich.FromLogContext();

        // Pushes OS and architecture properties into the global context on every build; the
        // returned handles are discarded, so those properties stay for the rest of the process.
        EnrichMachineInformation(config);

        if (!string.IsNullOrEmpty(_options.ApplicationName))
        {
            // For example, "OrderApi" becomes "Order API".
            config.Enrich.WithProperty("ApplicationLogger", _options.ApplicationName.Replace("Api", " API"));
        }
        else
        {
            // A null or empty name still adds the property, with that null or empty value.
            config.Enrich.WithProperty("ApplicationLogger", _options.ApplicationName);
        }

        if (_options.EnrichmentProperties is not null)
        {
            foreach (var property in _options.EnrichmentProperties)
            {
                // Entries with an empty or null name are skipped rather than added as unnamed
                // properties.
                if (!string.IsNullOrEmpty(property.Name))
                {
                    config.Enrich.WithProperty(property.Name, property.Value);
                }
            }
        }

        // Drops every event whose source context is ExceptionHandlerMiddleware.
        config.Filter.ByExcluding(Matching.FromSource<ExceptionHandlerMiddleware>());

        if (!_options.EnableMicrosoftLogEvents)
        {
            OverrideThirdPartyLoggers(config);
        }

        AddLevelOverrides(config);

        if (_options.WriteToConsole)
        {
            // The sink takes Verbose and up, so the level switch alone sets what appears on the
            // console.
            config.WriteTo.Console(LogEventLevel.Verbose,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                levelSwitch: _levelSwitch);
        }

        if (_options.WriteToServer)
        {
            ConfigureSeq(config);
        }

        if (_options.WriteToFile)
        {
            // The file sink filters again at MinimumFileLogLevel, so it receives only events that
            // pass both the switch and this level.
            ConfigureFileLogs(config, _options.MinimumFileLogLevel, _options.FileLogDirectory!);
        }

        Logger = config.CreateLogger();

        return Logger;
    }

    private void ConfigureSeq(LoggerConfiguration config)
    {
        // The application name is sent as the API key, and the server can change the level through
        // controlLevelSwitch.
        const string serverUrl = "https://log-server.example";

        // Events are posted in batches of up to 1000. A single event body may be up to 262144
        // bytes (256 × 1024), and up to 100000 events can wait in the queue.
        config.WriteTo.Seq(serverUrl,
            restrictedToMinimumLevel: LogEventLevel.Verbose,
            batchPostingLimit: 1000,
            apiKey: _options.ApplicationName,
            eventBodyLimitBytes: 256 * 1024,
            controlLevelSwitch: _levelSwitch,
            queueSizeLimit: 100000);
    }

    private static void ConfigureFileLogs(LoggerConfiguration config, LogEventLevel logEventLevel, string logFileDirectory)
    {
        // An empty directory means no file sink at all, and no error is raised.
        if (string.IsNullOrEmpty(logFileDirectory)) 
            return;

        if (!Directory.Exists(logFileDirectory))
        {
            Directory.CreateDirectory(logFileDirectory);
        }

        var fo = Path.Combine(logFileDirectory, "all-.log");

        // With daily rolling, Serilog adds the date before the extension of "all-.log" and keeps
        // the newest 31 files. Since rollOnFileSizeLimit is false, once a file reaches 1 GB,
        // writing to it stops until the next day's file begins. Shared mode lets several processes
        // write to the same file.
        config.WriteTo.File($"{fo}",
            restrictedToMinimumLevel: logEventLevel,
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
            rollingInterval: RollingInterval.Day,
            retainedFileCountLimit: 31,
            rollOnFileSizeLimit: false,
            fileSizeLimitBytes: 1 * 1024 * 1024 * 1024, // 1 GB
            shared: true,
            flushToDiskInterval: TimeSpan.FromMinutes(1));
    }

    private void AddLevelOverrides(LoggerConfiguration config)
    {
        if (_options.LevelOverrides is null)
        {
            return;
        }

        foreach (var loggerLevelOverride in _options.LevelOverrides)
        {
            config.MinimumLevel.Override(loggerLevelOverride.Source, loggerLevelOverride.MinimumLevel);
        }
    }

    /// <summary>
    /// Has no effect without a switch. Otherwise LogEventLevelResetTimer receives the hours, the
    /// switch, the temporary level and the level to return to.
    /// </summary>
    public void SetTemporaryLogEventLevel(int hours, LogEventLevel logEventLevel, LogEventLevel resetLogEventLevel)
    {
        if (_levelSwitch is null)
            return;

        LogEventLevelResetTimer.Set(hours, _levelSwitch, logEventLevel, resetLogEventLevel);
    }

    public void UpdateLogLevel(LogEventLevel logEventLevel)
    {
        if (_levelSwitch is null)
            return;

        _levelSwitch.MinimumLevel = logEventLevel;
    }

    /// <summary>
    /// The property goes into the process-wide global context, so every logger enriched
    /// FromGlobalLogContext picks it up.
    /// </summary>
    public static void AddGlobalEnrichProperty(string name, object value)
    {
        if (!string.IsNullOrEmpty(name))
        {
            GlobalLogContext.PushProperty(name, value);
        }
    }

    /// <summary>
    /// Disposing a Serilog logger flushes its sinks. After this call, events written to it are no
    /// longer delivered.
    /// </summary>
    public void CloseAndFlush()
    {
        (Logger as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Keeps only Error and above from these framework sources unless EnableMicrosoftLogEvents is
    /// set.
    /// </summary>
    private static void OverrideThirdPartyLoggers(LoggerConfiguration config)
    {
        config.MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Error);
        config.MinimumLevel.Override("Microsoft.AspNetCore.DataProtection", LogEventLevel.Error);
        config.MinimumLevel.Override("Microsoft.AspNetCore.HostFiltering", LogEventLevel.Error);
        config.MinimumLevel.Override("Microsoft.AspNetCore.Hosting", LogEventLevel.Error);
        config.MinimumLevel.Override("Microsoft.AspNetCore.Mvc", LogEventLevel.Error);
        config.MinimumLevel.Override("Microsoft.AspNetCore.Routing", LogEventLevel.Error);
        config.MinimumLevel.Override("Microsoft.AspNetCore.Mvc", LogEventLevel.Error);
        config.MinimumLevel.Override("Microsoft.AspNetCore.Server", LogEventLevel.Error);
        config.MinimumLevel.Override("Microsoft.AspNetCore.StaticFiles", LogEventLevel.Error);
        config.MinimumLevel.Override("Microsoft.EntityFrameworkCore", LogEventLevel.Error);
        config.MinimumLevel.Override("Microsoft.Hosting", LogEventLevel.Error);
    }

    private static void EnrichMachineInformation(LoggerConfiguration config)
    {
        config.Enrich.WithMachineName();

        EnrichOperatingSystemDetails();

        // OSVersion comes from the first x.y.z in the OS description on Windows, for example
        // "10.0.19045" from "Microsoft Windows 10.0.19045". On macOS it comes from
        // Environment.OSVersion. Every other case, including Windows text with no match, falls
        // through to "Unknown".
        AddGlobalEnrichProperty("OSArch", RuntimeInformation.ProcessArchitecture);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var osRegex = new System.Text.RegularExpressions.Regex(@"(\d+\.\d+\.\d+)");
            var matches = osRegex.Matches(RuntimeInformation.OSDescription);
            if (matches.Count > 0)
            {
                var version = matches[0].Value;
                if (!string.IsNullOrEmpty(version))
                {
                    var objVersion = new Version(version);
                    AddGlobalEnrichProperty("OSVersion", objVersion);
                    return;
                }
            }
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            AddGlobalEnrichProperty("OSVersion", Environment.OSVersion.Version);
            return;
        }

        AddGlobalEnrichProperty("OSVersion", "Unknown");
    }

    private static void EnrichOperatingSystemDetails()
    {
        // The architecture string is pushed under "OS" first, and a platform name is pushed under
        // the same key when one of the checks below matches.
        AddGlobalEnrichProperty("OS", RuntimeInformation.OSArchitecture.ToString());

        if (OperatingSystem.IsMacOS())
        {
            AddGlobalEnrichProperty("OS", "MacOS");
            return;
        }

        if (OperatingSystem.IsMacCatalyst())
        {
            AddGlobalEnrichProperty("OS", "Mac Catalyst");
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            AddGlobalEnrichProperty("OS", "Windows");
            return;
        }

        if (OperatingSystem.IsLinux())
        {
            AddGlobalEnrichProperty("OS", "Linux");
            return;
        }

        AddGlobalEnrichProperty("OS", "Unknown");
    }
}
