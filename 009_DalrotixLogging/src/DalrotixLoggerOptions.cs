using Serilog.Events;

namespace Dalrotix.Logging;

public sealed class DalrotixLoggerOptions
{
    /// <summary>
    /// Get-only, so it comes only from a constructor, never from configuration. It is also used as
    /// the Seq API key.
    /// </summary>
    public string ApplicationName { get; }

    /// <summary>
    /// This is the minimum log produced by logger
    /// </summary>
    public LogEventLevel MinimumLogLevel { get; set; } = LogEventLevel.Information;


    public bool WriteToServer { get; set; }

    public bool WriteToFile { get; set; }

    public string? FileLogDirectory { get; set; }

    public LogEventLevel MinimumFileLogLevel { get; set; } = LogEventLevel.Information;

    public bool WriteToConsole { get; set; }

    /// <summary>
    /// Entries with an empty name are ignored.
    /// </summary>
    public List<LoggerProperty>? EnrichmentProperties { get; set; }

    public LogEventLevel MinimumConsoleLogLevel { get; set; } = LogEventLevel.Verbose;

    /// <summary>
    /// EnableMicrosoftLogEvents can be used to write all log events from all the Microsoft applications.
    /// This is not recommended unless you it's needed
    /// </summary>
    public bool EnableMicrosoftLogEvents { get; set; }

    public List<LoggerLevelOverride>? LevelOverrides { get; set; }

    public DalrotixLoggerOptions()
    {
        // With no application given, the name defaults to "Testing".
        ApplicationName = Enum.GetName(AllowedApplication.Testing)!;
    }

    public DalrotixLoggerOptions(AllowedApplication allowedApplication)
    {
        ApplicationName = Enum.GetName(allowedApplication)!;
    }
}

/// <summary>
/// Member names become ApplicationName and the Seq API key, so renaming a member changes both.
/// </summary>
public enum AllowedApplication
{
    Cloud,
    Desktop,
    Server,
    Website,
    Management,
    ManagementApi,
    Portal,
    PortalApi,
    CloudController,
    Testing,
    Tools
}
