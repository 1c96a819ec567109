namespace Dalrotix.Logging;

using System.Collections.Generic;

/// <summary>
/// Names of log properties and labels shared across the application.
/// </summary>
public static class LoggerConstants
{
    //used in config file so never rename these
    //properties in the Application JSON log
    public const string VersionName = "ApplicationVersion";
    public const string BuildName = "ApplicationBuild";
    public const string SourceName = "Source";
    public const string ApplicationLoggerName = "ApplicationLogger";

    //these can be renamed
    public const string ComputerName = "Computer";
    public const string DebugName = "Debug";
    public const string LevelName = "Level";

    /// <summary>
    /// Labels attached to every log event unless configuration says otherwise.
    /// </summary>
    public static readonly List<string> DefaultLabels = [
        LevelName, SourceName, ComputerName, ApplicationLoggerName
    ];

    internal const string LoggingServerUrl = "https://logging.vendor.example";
    internal const string StagingLoggingServerUrl = "https://logging-staging.vendor.example";
}
