/*
 * Holds a snapshot of machine, product, license and server state that MachineInformationBuilder
 * fills in and that is serialized with System.Text.Json. Boolean properties go through
 * BooleanConverter, and the rest use default serialization. Cloud builds fill the server and audit
 * counts, while local builds fill the disk-warning, processor and Chrome fields, so fields from
 * the other branch keep their defaults.
 */
using Dalrotix.Json.Convertors;
using System.Globalization;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Machine;

public sealed class MachineInformation
{
    public int ProcessorCount { get; set; }
    public string MachineId { get; set; }
    public string MachineName { get; set; }
    public string DalrotixVersion { get; set; }
    public string ProductVersion { get; set; }
    public string Os { get; set; }
    public string OsVersion { get; set; }
    public string OsArchitecture { get; set; }
    public string ProgramDirectory { get; set; }
    public string ApplicationDataDirectory { get; set; }
    public string ChromeExecutableDirectory { get; set; }
    /// <summary>
    /// Gigabytes rounded to one decimal by the builder, and zero when the memory provider returns
    /// nothing.
    /// </summary>
    public decimal TotalPhysicalMemory { get; set; }
    public decimal FreePhysicalMemory { get; set; }
    /// <summary>
    /// Holds the process's total processor time as TimeSpan text, not elapsed wall-clock time, and
    /// is set only on local builds.
    /// </summary>
    public string ProcessUpTime { get; set; }
    /// <summary>
    /// Gigabytes on the drive of the audit data directory, rounded to two decimals; for example,
    /// 53687091200 free bytes gives 50.00.
    /// </summary>
    public double FreeDiskSpace { get; set; }
    public double TotalDiskSpace { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool Proxy { get; set; }
    /// <summary>
    /// Internal, so System.Text.Json skips it under default options.
    /// </summary>
    internal CultureInfo Culture { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool ChromeFailedToLaunch { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool IsChromeRunning { get; set; }
    [JsonConverter(typeof(BooleanConverter))]
    public bool ReportDiskFull { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool ReportDatabaseMalformed { get; set; }

    public string MalformedDatabase { get; set; }

    public string LogDirectory { get; set; }
    public string IpAddress { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool CanConnectToLicenseServer { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool LicenseExpired { get; set; }

    /// <summary>
    /// Null when no subscription license is loaded or when the license has no assigned user.
    /// </summary>
    public int? LicenseAssignedUserId { get; set; }

    public int LicenseOwnerUserId { get; set; }

    public int SubscriptionLicenseId { get; set; }

    /// <summary>
    /// Zero when the settings hold no user id.
    /// </summary>
    public int UserId { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool IsVpnConnection { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool IsProxyConnection { get; set; }

    public string ServerName { get; set; }

    public string ServerHost { get; set; }
    public int ServerId { get; set; }

    public int ReservedThreads { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool ConcurrentCrawling { get; set; }

    public int MaximumUsers { get; set; }

    public int MaximumThreads { get; set; }

    public int MaximumUrlsPerCrawl { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool EnableArchiving { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool ServerLicenseExpired { get; set; }

    /// <summary>
    /// Copied from settings on cloud builds only, and null unless settings carry a value.
    /// </summary>
    public DateTime? MainBackupFailed { get; set; }

    public DateTime? AuditBackupFailed { get; set; }

    public int RunningAudits { get; set; }

    public string TimeZoneId { get; set; }

    public int MaximumAvailableThreads { get; set; }

    public int ThreadsCurrentlyRunning { get; set; }

    /// <summary>
    /// True when free space on the audit data drive is under 5 GB, and set only on local builds.
    /// </summary>
    [JsonConverter(typeof(BooleanConverter))]
    public bool LowDiskSpace { get; set; }

    public int QueuedAudits { get; set; }

    public string ProductBuildDate { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool IsBeta { get; set; }

    public string ProductName { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool IsArmProduct { get; set; }

    /// <summary>
    /// True on macOS or Mac Catalyst when the product name contains arm64 but the process runs as
    /// x64.
    /// </summary>
    [JsonConverter(typeof(BooleanConverter))]
    public bool IsWrongArchitecture { get; set; }

    /// <summary>
    /// Invariant-culture date text, which falls back to the current UTC time when settings carry no
    /// install date.
    /// </summary>
    public string ProductVersionInstallDate { get; set; }

    public DateTime LastCheckNewWebsiteAuditCheck { get; set; }
}
