using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Dalrotix.Common.Configuration;
using Dalrotix.Configuration;
using Dalrotix.Core.IO;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;
using Serilog.Events;

namespace Dalrotix.WebsiteAuditor.Abstractions.Configuration
{
    /// <summary>
    /// Bound from the "Dalrotix" configuration section and then completed by
    /// BaseDalrotixConfigBuilder.
    /// </summary>
    public sealed class DalrotixConfig
    {
        private const int DefaultDeleteDataTimePeriodInDays = 14;
        private String? _cloudLicenseUuid;

        public ApplicationType ApplicationType { get; set; }
        public EnvironmentType EnvironmentType { get; set; }
        public int SubscriptionLicenseId { get; set; }
        public int UserId { get; set; }
        public IDataDirectories? DataDirectories { get; set; }
        public string ProgramFilesDirectory { get; set; }
        public string ApiUrl { get; set; }
        /// <summary>
        /// These derived paths throw if DataDirectories has not been set.
        /// </summary>
        public string ApplicationDataDirectory => DataDirectories.DataDirectory;
        public string TempDirectory => DataDirectories.TempDirectory;
        public string LogDirectory => DataDirectories.LogsDirectory;
        public string BrowsersDirectory => DataDirectories.BrowserDirectory;
        public string ExportTempDirectory => Path.Combine(DataDirectories.ArchiveDirectory, "exports-temp");
        public int Port { get; set; }
        public string Host { get; set; }

        /// <summary>
        /// The public URL where the application is hosted.
        /// </summary>
        public String PublicUrl { get; set; }
        [JsonConverter(typeof(BooleanConverter))]
        public bool ConcurrentCrawling { get; set; }
        public int MaximumUrlsPerCrawl { get; set; }
        public int MaximumUsers { get; set; }
        public string AwsBucketName { get; set; }
        public string AwsAccessKey { get; set; }
        public string AwsSecretKey { get; set; }
        public string AwsRegion { get; set; }

        [JsonConverter(typeof(BooleanConverter))]
        public bool EnableAutoArchiving { get; set; }

        /// <summary>
        /// Null ServerId counts as disabled, since a null int? compared with &gt; 0 is false.
        /// </summary>
        [JsonConverter(typeof(BooleanConverter))]
        public bool EnableLegacyAwsArchiving => ServerId > 0;
        [JsonConverter(typeof(BooleanConverter))]
        public bool EnableAuditArchiving { get; set; }
        [JsonConverter(typeof(BooleanConverter))]
        public bool EnableAuditArchiveDeletion { get; set; }
        [JsonConverter(typeof(BooleanConverter))]
        public bool EnableDiagnosticsFixes { get; set; }

        [JsonConverter(typeof(BooleanConverter))]
        public bool EnableRelayClientIpGuard { get; set; }

        /// <summary>
        /// Used for checking against the license public IP address.
        /// </summary>
        public string? PublicIpAddress { get; set; }

        public string EnvironmentName { get; set; }
        /// <summary>
        /// Changing the UUID resets the cached CloudLicenseId so no stale id survives; setting the
        /// same value keeps it.
        /// </summary>
        public string CloudLicenseUuid
        {
            get => _cloudLicenseUuid;
            set
            {
                if (!String.Equals(_cloudLicenseUuid, value, StringComparison.Ordinal))
                {
                    CloudLicenseId = null;
                }

                _cloudLicenseUuid = value;
            }
        }
        public int? CloudLicenseId { get; set; }

        public string? FeatureFlagsApiBaseUrl { get; set; }

        public string? FeatureFlagsApiClientSecret { get; set; }
        public int DeleteDataTimePeriodInDays { get; set; } = DefaultDeleteDataTimePeriodInDays;

        [JsonConverter(typeof(BooleanConverter))]
        public bool EnableArchiving { get; set; } = true;

        /// <summary>
        /// The server identifier; legacy AWS archiving is enabled when it is greater than zero.
        /// </summary>
        public int? ServerId { get; set; }

        /// <summary>
        /// The URL of the Grafana Loki logging service.
        /// </summary>
        public string? LokiUrl { get; set; }

        /// <summary>
        /// The username associated with the Loki URL (see above).
        /// </summary>
        public string? LokiUsername { get; set; }
        /// <summary>
        /// The password paired with the Loki URL (see above).
        /// </summary>
        public string? LokiPassword { get; set; }

        /// <summary>
        /// The default log level for the application. This is the minimum level that will be logged.
        /// </summary>
        public Serilog.Events.LogEventLevel? LogLevel { get; set; }

        /// <summary>
        /// Default console log level for the application.
        /// </summary>
        public Serilog.Events.LogEventLevel? ConsoleLogLevel { get; set; }

        public string? LocalhostUrl { get; set; }
        public int LocalhostPort { get; set; }

        public string LocalhostAuthority => $"{LocalhostUrl}:{LocalhostPort}";
        public string? Subdomain { get; set; }
        public string? DomainName { get; set; }
        /// <summary>
        /// Get-only with no initializer, so it is always null here.
        /// </summary>
        public string IpAddress { get; }

        public string TimeZone { get; set; }

        public int MaximumHtmlThreads { get; set; }
        public int MaximumChromeThreads { get; set; }
        public int ConcurrentCrawlLimit { get; set; }

        /// <summary>
        /// Number of seconds between each scheduling check
        /// </summary>
        public int SchedulingIntervals { get; set; }

        public int Features { get; set; }

        /// <summary>
        /// Every type other than Desktop, including development builds, counts as cloud.
        /// </summary>
        [JsonConverter(typeof(BooleanConverter))]
        public bool IsCloud => ApplicationType != ApplicationType.Desktop;

        [JsonConverter(typeof(BooleanConverter))]
        public bool IsDesktop => ApplicationType == ApplicationType.Desktop;

        [JsonConverter(typeof(BooleanConverter))]
        public bool IsRunningInDocker { get; set; }

        [JsonConverter(typeof(BooleanConverter))]
        public bool IsDebugging { get; set; }
        public string ApiSecretKey { get; set; }
        public string JwtKey { get; set; }
        public string MachineId { get; set; }

        public RedisConfig Redis { get; set; }

        /// <summary>
        /// Custom application start time for debugging purposes.
        /// If set, overrides the background service's actual start time.
        /// Use "yyyy-MM-dd" format in appsettings.json.
        /// </summary>
        public DateTime? ApplicationStartTime { get; set; }

        /// <summary>
        /// The time in seconds between each update of Dalrotix
        /// </summary>
        public double? UpdateInterval { get; set; }

        /// <summary>
        /// Private setter: ApplyCloudLicenseS3AuditExports is the only way to change it.
        /// </summary>
        public bool CloudLicenseS3AuditExports { get; private set; }

        public void ApplyCloudLicenseS3AuditExports(bool enabled) => CloudLicenseS3AuditExports = enabled;

        public int LicenseExpiredGracePeriodDays { get; set; } = Settings.DefaultLicenseExpiredGracePeriodDays;

        /// <summary>
        /// Settings for automatic application restart behavior.
        /// </summary>
        public ApplicationRestartConfiguration ApplicationRestart { get; set; } = new ApplicationRestartConfiguration();
    }
}
