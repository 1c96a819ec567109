namespace Dalrotix.WebsiteAuditor.Abstractions.Configuration;

using Dalrotix;
using Dalrotix.Core.IO;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;
using Dalrotix.License.Abstractions;
using Dalrotix.Configuration;
using Dalrotix.Common.Configuration;
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;
using Serilog.Events;

/// <summary>
/// Represents the configuration settings for Dalrotix.
/// </summary>
public sealed class DalrotixConfig
{
    /// <summary>
    /// Crawl data older than 14 days is deleted unless configured otherwise.
    /// </summary>
    const int DefaultDeleteDataTimePeriodInDays = 14;

    /// <summary>
    /// Gets or sets the type of the application.
    /// </summary>
    public ApplicationType ApplicationType { get; set; }

    /// <summary>
    /// Gets or sets the environment type.
    /// </summary>
    public EnvironmentType EnvironmentType { get; set; }

    /// <summary>
    /// Gets or sets the subscription license ID.
    /// </summary>
    public int SubscriptionLicenseId { get; set; }

    /// <summary>
    /// Gets or sets the user ID.
    /// </summary>
    public int UserId { get; set; }

    /// <summary>
    /// True for every type other than Desktop, including both development types.
    /// </summary>
    [JsonConverter(typeof(BooleanConverter))]
    public bool IsCloud => ApplicationType != ApplicationType.Desktop;

    [JsonConverter(typeof(BooleanConverter))]
    public bool IsDesktop => ApplicationType == ApplicationType.Desktop;

    [JsonConverter(typeof(BooleanConverter))]
    public bool IsRunningInDocker { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool IsDebugging { get; set; }

    public string? ApiSecretKey { get; set; }

    public string? JwtKey { get; set; }

    public IDataDirectories? DataDirectories { get; set; }

    public string? ProgramFilesDirectory { get; set; }

    public string? ApiUrl { get; set; }

    /// <summary>
    /// These derived paths dereference DataDirectories, which is null until the builder assigns it.
    /// </summary>
    public string ApplicationDataDirectory => DataDirectories.DataDirectory;

    public string TempDirectory => DataDirectories.TempDirectory;

    public string LogDirectory => DataDirectories.LogsDirectory;

    public string BrowsersDirectory => DataDirectories.BrowserDirectory;

    /// <summary>
    /// Always under the archive folder, e.g. "&lt;archive&gt;/exports-temp".
    /// </summary>
    public string ExportTempDirectory =>
        Path.Combine(DataDirectories.ArchiveDirectory, "exports-temp");

    public int Port { get; set; }

    public string? Host { get; set; }

    /// <summary>
    /// Null until set; the builder always replaces it with the default host URL.
    /// </summary>
    public string? PublicUrl { get; set; } = null;

    /// <summary>
    /// Defaults to true, so plain-HTTP hosts must set it false explicitly.
    /// </summary>
    [JsonConverter(typeof(BooleanConverter))]
    public bool IsHttps { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether concurrent crawling is enabled.
    /// </summary>
    [JsonConverter(typeof(BooleanConverter))]
    public bool ConcurrentCrawling { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of URLs per crawl.
    /// </summary>
    public int MaximumUrlsPerCrawl { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of users.
    /// </summary>
    public int MaximumUsers { get; set; }

    /// <summary>
    /// Gets or sets the name of the AWS bucket.
    /// </summary>
    public string? AwsBucketName { get; set; }

    /// <summary>
    /// Gets or sets the AWS access key.
    /// </summary>
    public string? AwsAccessKey { get; set; }

    /// <summary>
    /// Gets or sets the AWS secret key.
    /// </summary>
    public string? AwsSecretKey { get; set; }

    /// <summary>
    /// Gets or sets the AWS region.
    /// </summary>
    public string? AwsRegion { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether auto archiving is enabled.
    /// </summary>
    [JsonConverter(typeof(BooleanConverter))]
    public bool EnableAutoArchiving { get; set; }

    /// <summary>
    /// Gets a value indicating whether legacy AWS archiving is enabled.
    /// </summary>
    [JsonConverter(typeof(BooleanConverter))]
    public bool EnableLegacyAwsArchiving => ServerId > 0;

    /// <summary>
    /// Gets or sets a value indicating whether archiving is enabled.
    /// </summary>
    [JsonConverter(typeof(BooleanConverter))]
    public bool EnableArchiving { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether audit archiving is enabled.
    /// </summary>
    [JsonConverter(typeof(BooleanConverter))]
    public bool EnableAuditArchiving { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether audit archive deletion is enabled.
    /// </summary>
    [JsonConverter(typeof(BooleanConverter))]
    public bool EnableAuditArchiveDeletion { get; set; }

    /// <summary>
    /// Gets the public IP address of the server.
    /// </summary>
    public string? PublicIpAddress { get; set; }

    /// <summary>
    /// Gets or sets the environment name.
    /// </summary>
    public string EnvironmentName { get; set; }

    /// <summary>
    /// Gets or sets the license UUID of the current environment
    /// </summary>
    public string? CloudLicenseUuid { get; set; }

    /// <summary>
    /// Gets or sets the server ID
    /// </summary>
    public int? ServerId { get; set; }

    /// <summary>
    /// Gets or sets the Loki URL.
    /// </summary>
    public string? LokiUrl { get; set; }

    /// <summary>
    /// Gets or sets the Loki username.
    /// </summary>
    public string? LokiUsername { get; set; }

    /// <summary>
    /// Gets or sets the Loki password.
    /// </summary>
    public string? LokiPassword { get; set; }

    /// <summary>
    /// Gets or sets the logging level.
    /// </summary>
    public LogEventLevel? LogLevel { get; set; }

    /// <summary>
    /// Gets or sets the console logging level.
    /// </summary>
    public LogEventLevel? ConsoleLogLevel { get; set; }

    /// <summary>
    /// Gets or sets the localhost URL.
    /// </summary>
    public string? LocalhostUrl { get; set; }

    /// <summary>
    /// Gets or sets the localhost port.
    /// </summary>
    public int LocalhostPort { get; set; }

    /// <summary>
    /// Gets the localhost authority.
    /// </summary>
    public string LocalhostAuthority => $"{LocalhostUrl}:{LocalhostPort}";

    /// <summary>
    /// Gets or sets the subdomain.
    /// </summary>
    public string Subdomain { get; set; }

    /// <summary>
    /// Gets or sets the domain name.
    /// </summary>
    public string DomainName { get; set; }

    /// <summary>
    /// Gets the IP address.
    /// </summary>
    public string IpAddress { get; }

    /// <summary>
    /// Gets or sets the time zone.
    /// </summary>
    public string TimeZone { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of Html threads.
    /// </summary>
    public int MaximumHtmlThreads { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of Chrome threads.
    /// </summary>
    public int MaximumChromeThreads { get; set; }

    /// <summary>
    /// Gets or sets the concurrent crawl limit.
    /// </summary>
    public int ConcurrentCrawlLimit { get; set; }

    /// <summary>
    /// Gets or sets the job schedule trigger intervals.
    /// </summary>
    public int SchedulingIntervals { get; set; }

    /// <summary>
    /// Gets or sets the numerical representation of feature flags.
    /// </summary>
    public int Features { get; set; }

    /// <summary>
    /// Deleted crawls data within this time period.
    /// </summary>
    public int DeleteDataTimePeriodInDays { get; set; } = DefaultDeleteDataTimePeriodInDays;

    /// <summary>
    /// The grace period for expired subscriptions before locking is enforced.
    /// </summary>
    public int LicenseExpiredGracePeriodDays { get; set; } =
        Settings.DefaultLicenseExpiredGracePeriodDays;

    /// <summary>
    /// Gets or sets the machine identifier.
    /// </summary>
    public string MachineId { get; set; }

    /// <summary>
    /// Gets or sets the Redis configuration.
    /// </summary>
    public RedisConfig Redis { get; set; }

    /// <summary>
    /// Gets or sets the start time of the application.
    /// </summary>
    public DateTime? ApplicationStartTime { get; set; }

    /// <summary>
    /// Gets or sets the application restart configuration.
    /// </summary>
    public ApplicationRestartConfiguration ApplicationRestart { get; set; } =
        new ApplicationRestartConfiguration();

    /// <summary>
    /// Gets or sets the update interval.
    /// </summary>
    public double? UpdateInterval { get; set; }
}
