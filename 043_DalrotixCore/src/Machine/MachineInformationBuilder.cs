/*
 * Gathers license, product, host, disk, memory and OS details into a MachineInformation snapshot
 * and caches it in static fields for five minutes. GetMachineInformation returns the cached copy
 * while it is fresh; otherwise BuildAndCache runs Build and stamps the time only when the result
 * carries a machine name. Build reads settings and the license context from StaticServiceProvider.
 * It then fills either cloud-only server and queue figures or local-only disk, Chrome and
 * architecture flags, and finally calls the shared OS, disk and memory helpers. Reset clears the
 * timestamp so the next read rebuilds.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Dalrotix.Common.Extensions;
using Dalrotix.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Computer;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Dalrotix.Core.Machine;

public static class MachineInformationBuilder
{
    /// <summary>
    /// The last built snapshot. Reset does not clear it, and Build's catch block returns it when a
    /// build fails.
    /// </summary>
    private static MachineInformation _machineInformation;
    /// <summary>
    /// Time of the last build that produced a machine name. Null means the snapshot was never
    /// stamped or was reset.
    /// </summary>
    private static DateTime? _lastBuildDateTime;

    /// <summary>
    /// Compares against the local clock. For example, a snapshot stamped at 10:00 is still fresh at
    /// 10:04 and stale at 10:06.
    /// </summary>
    public static bool IsStale => _lastBuildDateTime is null || _lastBuildDateTime < DateTime.Now.Subtract(TimeSpan.FromMinutes(5));

    /// <summary>
    /// Clears only the timestamp, so the next GetMachineInformation call rebuilds while the old
    /// object remains available as Build's failure fallback.
    /// </summary>
    public static void Reset() => _lastBuildDateTime = default;

    public static MachineInformation GetMachineInformation(DalrotixConfig dalrotixConfig, Serilog.ILogger logger)
    {
        // The cached object is returned only when the timestamp is fresh and an object exists.
        if (IsStale == false && _machineInformation is not null)
        {
            return _machineInformation;
        }

        return BuildAndCache(dalrotixConfig, logger);
    }

    internal static MachineInformation BuildAndCache(DalrotixConfig dalrotixConfig, Serilog.ILogger logger)
    {
        // The cache is overwritten even when Build hit an error and returned the previous snapshot
        // or an empty object.
        _machineInformation = Build(dalrotixConfig, logger);

        // An empty object from a failed first build leaves the timestamp unset, so the next call
        // retries instead of serving a blank result for five minutes. A failure that returned an
        // earlier snapshot with a name re-stamps it.
        if (!string.IsNullOrEmpty(_machineInformation?.MachineName))
        {
            _lastBuildDateTime = DateTime.Now;
        }

        return _machineInformation;
    }

    public static MachineInformation Build(DalrotixConfig dalrotixConfig, Serilog.ILogger logger)
    {
        var mi = new MachineInformation();

        // Settings is dereferenced without a null check below, so any exception there falls into
        // the catch block.
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
        var licenseClientContext = StaticServiceProvider.Common.LicenseClientContext;

        try
        {
            // License values are read first so that the license IP address takes precedence over
            // the fallbacks further down.
            if (licenseClientContext.SubscriptionLicense is not null)
            {
                mi.IpAddress = licenseClientContext.SubscriptionLicense.IpAddress;
                mi.SubscriptionLicenseId = licenseClientContext.SubscriptionLicense.Id;
                mi.LicenseOwnerUserId = licenseClientContext.SubscriptionLicense.OwnerUserId;
                mi.LicenseAssignedUserId = licenseClientContext.SubscriptionLicense.AssignedUserId;
                mi.LicenseExpired = licenseClientContext.SubscriptionLicense.Expired;
            }
            mi.UserId = settings.UserId ?? 0;

            mi.DalrotixVersion = ApplicationVersionExtensions.CurrentVersion.ToString();

            mi.ProductName = GetProductName();
            mi.ProductVersion = ApplicationVersionExtensions.ThreePartVersionNumber(mi.DalrotixVersion);
            // When settings hold no install date, the current UTC time is used, formatted with the
            // invariant culture.
            mi.ProductVersionInstallDate = settings?.ProductVersionInstallDate?.ToString(CultureInfo.InvariantCulture) ?? DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
            mi.ProductBuildDate = ApplicationVersionExtensions.GetVersionBuildDataAsString();

            // A proxy counts as configured only when it has both a non-empty host and a port above
            // zero.
            mi.Proxy = settings.ProxyHost.IsNotNullOrEmpty() && settings.ProxyPort > 0;
            mi.MachineId = settings.MachineId;
            mi.MachineName = Environment.MachineName;

            mi.ProgramDirectory = dalrotixConfig.ProgramFilesDirectory;
            mi.ApplicationDataDirectory = dalrotixConfig.ApplicationDataDirectory;
            mi.LogDirectory = settings.LogFileDirectory;

            mi.ChromeExecutableDirectory = ChromeProcess.ChromeExecutablePath ?? "Not Set";

            mi.LastCheckNewWebsiteAuditCheck = settings.LastCheckNewWebsiteAuditCheck;

            // IP precedence is the license IP, then the configured public IP, then (for cloud
            // only) settings.ServerIpAddress.
            if (string.IsNullOrEmpty(mi.IpAddress))
            {
                mi.IpAddress = dalrotixConfig.PublicIpAddress;
            }

            if (dalrotixConfig.IsCloud)
            {
                if (string.IsNullOrEmpty(mi.IpAddress))
                {
                    mi.IpAddress = settings.ServerIpAddress;
                }

                // The scope lives until the end of the cloud block, so the controller resolved
                // from it is used only inside that block.
                using var scope = StaticServiceProvider.ServiceCollection.ServiceScopeFactory.CreateScope();
                var auditBackgroundServiceController = scope.ServiceProvider.GetRequiredService<IAuditBackgroundServiceController>();

                mi.ServerHost = dalrotixConfig.PublicUrl;
                mi.ServerId = settings.ServerId;
                mi.ServerName = Environment.MachineName;
                mi.TimeZoneId = TimeZoneInfo.Local.Id;
                mi.ServerLicenseExpired = mi.LicenseExpired;
                mi.MainBackupFailed = settings.AwsMainDbBackupFailed;
                mi.AuditBackupFailed = settings.AwsAuditDbBackupsFailed;
                mi.ConcurrentCrawling = dalrotixConfig.ConcurrentCrawling;
                mi.MaximumAvailableThreads = auditBackgroundServiceController.MaximumAvailableThreads;
                mi.RunningAudits = auditBackgroundServiceController.CountOfAuditsRunningInProcessor();

                mi.MaximumThreads = CrawlerHelper.MaximumThreads(CrawlerType.Browser);

                mi.MaximumUrlsPerCrawl = dalrotixConfig.MaximumUrlsPerCrawl;
                mi.MaximumUsers = dalrotixConfig.MaximumUsers;
                mi.EnableArchiving = dalrotixConfig.EnableArchiving;

                // One writeable session serves both count queries and is disposed when the block
                // ends.
                using var conn = MainDatabaseSessionFactory.CreateWriteableSession();
                mi.ThreadsCurrentlyRunning = Dalrotix.Core.WebsiteAuditor.Queries.GetRunningWebsiteAuditCrawlThreadCount.GetThreadCount(conn);
                mi.QueuedAudits = conn.Query<int>(new Dalrotix.Core.WebsiteAuditor.Queries.GetQueuedWebsiteAuditCrawlsCountQuery());
            }
            else
            {
                // LOCAL ONLY
                mi.IsArmProduct = mi.ProductName.IndexOf("arm64", StringComparison.OrdinalIgnoreCase) > -1;
                // Both flags are case-insensitive substring checks on the product name and the
                // three-part version.
                mi.IsBeta = mi.ProductVersion.IndexOf("beta", StringComparison.OrdinalIgnoreCase) > -1;

                var drive = new DriveInfo(settings.AuditDataDirectory);
                // Converts bytes to GiB, rounded to two places. For example, 4,831,838,208 bytes
                // gives 4.5, which is under the 5.00 threshold and sets LowDiskSpace.
                var freeDiskSpace = (double)drive.AvailableFreeSpace / 1024 / 1024 / 1024;
                freeDiskSpace = Math.Round(freeDiskSpace, 2, MidpointRounding.AwayFromZero);

                var minDiskSpaceInGb = 5.00;

                mi.ProcessorCount = Environment.ProcessorCount;
                // This is the total processor time of the current process, written as a TimeSpan
                // string.
                mi.ProcessUpTime = Process.GetCurrentProcess().TotalProcessorTime.ToString();
                mi.LowDiskSpace = freeDiskSpace < minDiskSpaceInGb;
                mi.ChromeFailedToLaunch = ChromeProcess.FatalChromeLaunchError;
                mi.IsChromeRunning = true;

                // Flags an arm64 product build running as an x64 process on macOS or Mac Catalyst.
                if ((OperatingSystem.IsMacCatalyst() || OperatingSystem.IsMacOS())
                    && mi.IsArmProduct
                    && RuntimeInformation.ProcessArchitecture is Architecture.X64)
                {
                    mi.IsWrongArchitecture = true;
                }
            }

            // Each helper swallows its own exceptions, so a failure there leaves the affected
            // fields at their defaults rather than discarding the whole snapshot.
            AddOperatingSystem(mi);
            AddDiskInfo(settings, mi);
            AddMemoryInfo(mi);
        }
        catch (Exception ex)
        {
            // On any exception the partly filled snapshot is dropped, and the previous cached one
            // or a new empty object is returned.
            logger.Error(ex, "Error building machine information for {UserId}", settings?.UserId ?? 0);

            return _machineInformation ?? new MachineInformation();
        }

        return mi;
    }

    /// <summary>
    /// Reads the product attribute from the assembly that holds IApplicationMarker. It returns an
    /// empty string when the assembly or the attribute is absent, and "Unknown" only when
    /// reflection throws.
    /// </summary>
    internal static string GetProductName()
    {
        try
        {
            var assembly = Assembly.GetAssembly(typeof(IApplicationMarker));

            if (assembly is not null)
            {
                var productAttribute = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);

                if (productAttribute.Length > 0)
                {
                    return ((AssemblyProductAttribute)productAttribute[0]).Product;
                }
            }

            return string.Empty;
        }
        catch { }

        return "Unknown";
    }

    private static void AddDiskInfo(Settings settings, MachineInformation machineInformation)
    {
        try
        {
            var drive = new DriveInfo(settings.AuditDataDirectory);
            // Uses the same GiB conversion as Build, but for both free and total size. If the
            // drive lookup throws, both values stay at their defaults.
            machineInformation.FreeDiskSpace = Math.Round((double)drive.AvailableFreeSpace / 1024 / 1024 / 1024, 2, MidpointRounding.AwayFromZero);
            machineInformation.TotalDiskSpace = Math.Round((double)drive.TotalSize / 1024 / 1024 / 1024, 2, MidpointRounding.AwayFromZero);
        }
        catch { }
    }

    private static void AddMemoryInfo(MachineInformation machineInformation)
    {
        try
        {
            var memory = MemoryProvider.GetTotalMemory();
            // The decimal divisor is 2^30, and results are rounded to one place. For example,
            // 17,179,869,184 bytes gives 16.0, and a null result from MemoryProvider gives 0.
            var inGigabytes = 1024M * 1024M * 1024M;

            machineInformation.TotalPhysicalMemory = Math.Round((memory?.Total ?? 0M) / inGigabytes, 1, MidpointRounding.AwayFromZero);
            machineInformation.FreePhysicalMemory = Math.Round((memory?.Free ?? 0M) / inGigabytes, 1, MidpointRounding.AwayFromZero);
        }
        catch { }
    }

    private static void AddOperatingSystem(MachineInformation machineInformation)
    {
        try
        {
            machineInformation.OsArchitecture = RuntimeInformation.ProcessArchitecture.ToString();
            machineInformation.OsVersion = OperatingSystemVersion();

            // macOS is tested before Mac Catalyst and the first match wins. A platform matching
            // none of the checks is reported as "Unknown".
            if(OperatingSystem.IsMacOS())
            {
                machineInformation.Os = "MacOS";
            }
            else if (OperatingSystem.IsMacCatalyst()) 
            {
                machineInformation.Os = "Mac Catalyst";
            }
            else if (OperatingSystem.IsWindows())
            {
                machineInformation.Os = "Windows";
            }
            else if (OperatingSystem.IsLinux())
            {
                machineInformation.Os = "Linux";
            }
            else
            {
                machineInformation.Os = "Unknown";
            }
        }
        catch { }
    }

    private static string OperatingSystemVersion()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // On Windows, the first x.y.z run in the OS description is taken, so "Microsoft
                // Windows 10.0.22631" yields "10.0.22631". Linux, and Windows with no match, fall
                // through to "Unknown".
                var reg = new Regex(@"(\d+\.\d+\.\d+)");
                var matches = reg.Matches(RuntimeInformation.OSDescription);
                if (matches.Count > 0)
                {
                    var value = matches[0].Value;
                    if (!string.IsNullOrEmpty(value))
                    {
                        return new Version(value).ToString();
                    }
                }
            }
            if (OperatingSystem.IsMacOS())
            {
                return Environment.OSVersion.Version.ToString();
            }
        }
        catch { }

        return "Unknown";
    }

}
