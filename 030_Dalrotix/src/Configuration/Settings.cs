/*
 * Holds the application's configuration and licensing state, covering crawler thresholds, report
 * print options, webhooks, archive intervals, proxy details and server keys, with extra fields
 * used only in cloud or desktop mode. The constructor sets a baseline, and SetupDefaults is then
 * run on a loaded instance to clear per-session flags, fill settings that are still null or empty,
 * and pull numeric values back into range. SetupDefaults reads ExcludedPaths without a null check,
 * so it depends on that list having been set, which the constructor does through ResetExcluded.
 * The remaining methods create random keys, restore default text lists, reset licence and server
 * fields, and restart the daily screen-time counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Serilog.Events;
using Dalrotix.Common.Extensions;
using Dalrotix.Configuration.Crawler;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Configuration;
using Dalrotix.License.Abstractions.Server;

// ReSharper disable StringLiteralTypo

namespace Dalrotix.Configuration;

/// <summary>
/// Implements ILicenseSettings, so licensing code can work with this object through that interface.
/// Most members are plain auto-properties whose only rules are enforced by SetupDefaults.
/// </summary>
public sealed class Settings : ILicenseSettings
{
    #region defaults

    /// <summary>
    /// These log levels are mutable static fields rather than constants, so any code can change
    /// them at run time for the whole process.
    /// </summary>
    public static LogEventLevel DefaultDesktopSeqLogEventLevel = LogEventLevel.Information;
    public static LogEventLevel DefaultDesktopFileLogEventLevel = LogEventLevel.Warning;
    public static LogEventLevel DefaultCloudSeqLogEventLevel = LogEventLevel.Information;
    public static LogEventLevel DefaultCloudFileLogEventLevel = LogEventLevel.Warning;

    /// <summary>
    /// Read only by the constructor, so changing one of these statics affects only Settings objects
    /// created afterwards, not existing ones.
    /// </summary>
    public static int DefaultArchiveDailyDays = 30;
    public static int DefaultArchiveWeeklyDays = 60;
    public static int DefaultArchiveMonthlyDays = 110;
    public static int DefaultArchiveFortnightlyDays = 90;
    public static int DefaultArchiveQuarterlyDays = 276;

    public static int DefaultLicenseExpiredGracePeriodDays = 15;

    public List<Server> Servers { get; set; } = new();

    #endregion

    /// <summary>
    /// Sets the baseline for a new instance; a record loaded from storage is then expected to pass
    /// through SetupDefaults to repair fields that were missing when it was saved.
    /// </summary>
    public Settings()
    {
        Mode = Mode.Desktop;
        ArchiveDaysIntervalDays = DefaultArchiveDailyDays;
        ArchiveDaysIntervalWeekly = DefaultArchiveWeeklyDays;
        ArchiveDaysIntervalMonthly = DefaultArchiveMonthlyDays;
        ArchiveDaysIntervalFortnightly = DefaultArchiveFortnightlyDays;
        ArchiveDaysIntervalQuarterly = DefaultArchiveQuarterlyDays;
        // Culture name in the standard language-region form.
        Locale = "en-GB";
        // These title, meta description and heading limits match the fallbacks in SetupDefaults,
        // except that 230 here is the value SetupDefaults migrates 170 to.
        TitleTooShort = 40;
        TitleTooLong = 60;
        MetaDescriptionTooShort = 110;
        MetaDescriptionTooLong = 230;
        Header1TooShort = 3;
        Header1TooLong = 10;
        // Five users here, whereas ResetServerDefaults lowers this to 1.
        MaximumUsers = 5;

        ReportPrintCoverPage = true;
        ReportPrintPageNumbers = true;
        ReportPrintTitle = true;
        ReportPrintHints = true;
        ReportPrintLearnMoreLinks = true;
        ReportPrintPassedHints = true;
        ReportPrintScore = true;
        ReportPrintCharts = true;
        ReportPrintDataTables = true;
        // 100 lies inside the 1 to 250 range that SetupDefaults enforces on PageSize.
        PageSize = 100;
        DisableHardwareAcceleration = false;
        Servers = new();

        // Must run in the constructor, because SetupDefaults calls IndexOf on ExcludedPaths and a
        // null list would throw there.
        ResetExcluded();
    }

    public int MaxThreads { get; set; }

    // For DB Deserialisation and Serialisation
    public int Id { get; set; }

    public int? UserId { get; set; }

    public int? SubscriptionLicenseId { get; set; }

    public LicenseType LicenseType { get; set; }

    public string Email { get; set; }

    public string GoogleCloudOauthEmail { get; set; }

    public string GoogleCloudOauthClientId { get; set; }

    public string LicenseOwnerEmail { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string ServerHost { get; set; }

    public int ServerPort { get; set; }

    /// <summary>
    /// String form of the Servers list, stored alongside the object form; SerializedServerKeys
    /// pairs with ServerKeys in the same way.
    /// </summary>
    public string SerializedServers { get; set; }

    public string SerializedServerKeys { get; set; }

    public bool ReceiveUpdates { get; set; }
    public bool ReceiveUpdatesSet { get; set; } // Used for onboarding welcome screen. Entries from before are left untouched (false).

    public bool LoadOnStartup { get; set; }

    public bool RunMissedScheduledAudits { get; set; }

    public bool DisableScheduledAudits { get; set; }

    public DateTime? LicenseExpiryDate { get; set; }

    public string MachineId { get; set; }

    public string RelaySubdomain { get; set; }

    public string ProtectedRelayInstallationEnrollment { get; set; }

    public string RelayInstallationId { get; set; }

    public int? RelayInstallationGeneration { get; set; }

    public long RelayEnrollmentVersion { get; set; }

    public string MachineName { get; set; }

    public StartPage StartUpPage { get; set; }

    public bool? UserAlreadyHadTrial { get; set; }

    public string DataDirectoryPath { get; set; }

    public string AuditDataDirectory { get; set; }

    public string LogFileDirectory { get; set; }

    public bool ApplicationHttps { get; set; }

    public string ApplicationHost { get; set; }
    public bool FirewallRulesAdded { get; set; }

    public string ProxyHost { get; set; }

    public int ProxyPort { get; set; }

    public string ProxyUsername { get; set; }

    public string ProxyPassword { get; set; }

    public int LocalProxyPort { get; set; }

    public int PageSize { get; set; }

    public int MaximumHtmlThreads { get; set; }

    public int MaximumChromeThreads { get; set; }

    /// <summary>
    /// Together with ScreenTime, forms a per-day counter that SyncScreenTimeDate clears whenever
    /// the stored day is not today.
    /// </summary>
    public DateTime? ScreenTimeDate { get; set; }

    public int ScreenTime { get; set; }

    /// <summary>
    /// Holds one entry per line, separated by CRLF, as written by ResetExcluded; ExcludedPaths uses
    /// the same format.
    /// </summary>
    public string ExcludedHosts { get; set; }

    public string ExcludedPaths { get; set; }

    public string CustomNonDescriptiveText { get; set; }

    /// <summary>
    /// A null in any of these nullable crawler settings means it has never been set; SetupDefaults
    /// replaces each null with a default, and afterwards only the out-of-range checks change them.
    /// </summary>
    public bool? IsDefaultDeviceMobile { get; set; }

    public string DefaultUserAgent { get; set; }

    public CrawlerType? DefaultCrawlerType { get; set; }

    public bool? DefaultDoHtmlTemplateAnalysis { get; set; }

    public int? MaxConsecutiveRateLimitRounds { get; set; }

    public RateLimitExhaustionAction? RateLimitExhaustionAction { get; set; }

    public int? RateLimitInitialCooldownSeconds { get; set; }

    public int? RateLimitMaxRecoverySeconds { get; set; }

    public int? MaxRateLimitAttemptsPerUrl { get; set; }

    public string CustomUserAgent { get; set; }

    public string CustomBotUserAgent { get; set; }

    public string DefaultAcceptLanguage { get; set; }

    /// <summary>
    /// A zero in any of these six length limits counts as unset, and SetupDefaults puts the
    /// built-in value back.
    /// </summary>
    public int TitleTooShort { get; set; }

    public int TitleTooLong { get; set; }

    public int MetaDescriptionTooShort { get; set; }

    public int MetaDescriptionTooLong { get; set; }

    public int Header1TooShort { get; set; }

    public int Header1TooLong { get; set; }

    /// <summary>
    /// SetupDefaults clears LicenseChecked and LicenseServerConnectionFailed, but
    /// LicenseCheckFailed and its reason keep whatever was stored.
    /// </summary>
    public bool LicenseChecked { get; set; }
    public bool LicenseServerConnectionFailed { get; set; }
    public bool LicenseCheckFailed { get; set; }
    public string LicenseCheckedFailedReason { get; set; }

    public bool ReportPrintTitle { get; set; }
    public bool ReportPrintHints { get; set; }
    public bool ReportPrintLearnMoreLinks { get; set; }
    public bool ReportPrintPassedHints { get; set; }

    public bool ReportPrintScore { get; set; }
    public bool ReportPrintCharts { get; set; }
    public bool ReportPrintDataTables { get; set; }

    public bool ReportPrintCoverPage { get; set; }
    public string ReportPrintCompanyName { get; set; }
    public string ReportPrintCompanyLogo { get; set; }
    public bool ReportPrintPageNumbers { get; set; }
    public int ReportPrintMarginTop { get; set; }
    /// <summary>
    /// Only the bottom margin has an initializer; the top margin starts at 0.
    /// </summary>
    public int ReportPrintMarginBottom { get; set; } = 60;

    public string ReportPrintHeaderTemplate { get; set; }
    public string ReportPrintFooterTemplate { get; set; }

    public bool PauseAllAudits { get; set; }

    public ConcurrentAuditQueue ConcurrentAuditQueue { get; set; }

    /// <summary>
    /// A zero zoom or DPI is replaced with 1.0 by SetupDefaults, so a stored zero never reaches the
    /// code that reads them.
    /// </summary>
    public decimal ZoomFactor { get; set; } = 1.0m;

    public decimal Dpi { get; set; } = 1.0m;

    public bool DisableHardwareAcceleration { get; set; }

    public int TimeToPauseWhenMaximumMemoryReached { get; set; } = 1;

    public int TimeToPauseWhenMaximumCpuReached { get; set; } = 1;

    public bool PrioritizeSlowerAudits { get; set; } = true;

    public bool ExportAllWebsiteAuditReports { get; set; }

    public string Locale { get; set; }

    public bool UpdateAvailable { get; set; }
    public bool ForceUpdate { get; set; }
    public string CustomerVersion { get; set; }

    public string TruncatedVersion { get; set; }

    public string ProductVersion { get; set; }
    public DateTime? ProductVersionInstallDate { get; set; }
    public string NewVersion { get; set; }
    public string LastDownloadedVersion { get; set; }
    public DateTime? UpdateAvailableLastChecked { get; set; }

    public string ChromePath { get; set; }

    public string IgnoredHints { get; set; }

    public string NonDescriptiveAnchorText { get; set; }

    public string SessionIdParams { get; set; }

    public string TrackingQueryParams { get; set; }

    public string Soft404sText { get; set; }

    public bool UpdatedMobileAudits { get; set; }

    public string GlobalCustomSpellings { get; set; }

    public GoogleSheetsFormattingSettings GoogleSheetsFormattingSettings { get; set; }

    public string SerializedGoogleSheetsFormattingSettings { get; set; }

    #region .Com Config

    public bool DisableMemoryWarnings { get; set; }

    public bool DisableLowDiskWarnings { get; set; }

    public string WebhookSecretKey { get; set; }

    /// <summary>
    /// JsonIgnore keeps these three key properties out of System.Text.Json output and input.
    /// </summary>
    [JsonIgnore] public string McpBearerKey { get; set; }

    [JsonIgnore] public string ProtectedMcpBearerKey { get; set; }

    [JsonIgnore] public string ProtectedJwtSigningKey { get; set; }

    public bool LegacyJwtKeyRetired { get; set; }

    #endregion

    public string AuditFinishedWebhookUrl { get; set; }

    public string AuditStartedWebhookUrl { get; set; }

    public string AuditStoppedWebhookUrl { get; set; }

    public string AuditCancelledWebhookUrl { get; set; }

    public string AuditPausedWebhookUrl { get; set; }

    public string AuditErrorWebhookUrl { get; set; }

    public string AuditsSuspendedWebhookUrl { get; set; }

    public string AuditsUnsuspendedWebhookUrl { get; set; }

    public string SlackChannel { get; set; }

    public string SlackWebhookUrl { get; set; }

    public string ServerName { get; set; }

    public string ReasonForQueuedAudits { get; set; }

    public string AwsAccessKey { get; set; }

    public string AwsSecretKey { get; set; }

    public string AwsBucketName { get; set; }

    /// <summary>
    /// Region name kept as text; it is set only by this initializer, not by the constructor.
    /// </summary>
    public string AwsRegion { get; set; } = "EUWest1";

    public DateTime? AwsMainDbBackupFailed { get; set; }

    public DateTime? AwsAuditDbBackupsFailed { get; set; }

    public bool EnableArchiving { get; set; }
    public bool CloudArchiving { get; set; }
    public bool EnableAutoArchiving { get; set; }

    public bool LegacyArchivingServiceRunning { get; set; }


    public int MaximumUsers { get; set; }

    public int ServerId { get; set; }
    public string ServerIpAddress { get; set; }

    /// <summary>
    /// Read-only alias for the weekly interval, which gives 60 days under the stock defaults.
    /// </summary>
    public int ArchiveDaysDefault => ArchiveDaysIntervalWeekly;

    public int ArchiveDaysIntervalDays { get; set; }

    public int ArchiveDaysIntervalWeekly { get; set; }

    public int ArchiveDaysIntervalMonthly { get; set; }

    public int ArchiveDaysIntervalQuarterly { get; set; }

    public int ArchiveDaysIntervalFortnightly { get; set; }

    public string AdminSecretKey { get; set; }

    /// <summary>
    /// The Admin entry is added by AddAdminSecretKeyIfMissing; the list is otherwise filled by
    /// outside code.
    /// </summary>
    public List<ServerKey> ServerKeys { get; set; } = new();

    public LogEventLevel LoggingEventLevel { get; set; } = LogEventLevel.Warning;

    /// <summary>
    /// Takes the local time at which the object was constructed, so a freshly built instance looks
    /// as if it has just been checked.
    /// </summary>
    public DateTime LastCheckNewWebsiteAuditCheck { get; set; } = DateTime.Now;

    public bool EnableApplicationLogging { get; set; }

    public bool EnableAuditLogging { get; set; }

    public bool EnableServerWideApiAccess { get; set; }

    public string TimeZoneId { get; set; }

    public int Processors { get; set; }

    public Mode Mode { get; set; }

    public bool AddedMissingRedisDeletionRecords { get; set; } // Only used in Desktop

    /// <summary>
    /// Run after a settings record is loaded, it first clears transient status, then fills every
    /// nullable or empty field, then clamps ranges. The order matters: the clamps call .Value,
    /// which works only because the null checks above have just filled each value.
    /// </summary>
    public void SetupDefaults()
    {
        // These status flags describe the current session only, so the values loaded from storage
        // are discarded.
        LicenseChecked = false;
        LicenseServerConnectionFailed = false;
        UpdateAvailableLastChecked = null;
        UpdateAvailable = false;
        ForceUpdate = false;
        PauseAllAudits = false;
        AwsMainDbBackupFailed = null;
        AwsAuditDbBackupsFailed = null;

        if (GoogleSheetsFormattingSettings == null)
        {
            GoogleSheetsFormattingSettings = new();
        }

        // Picks the default user agent from the mobile flag: a null flag selects mobile and always
        // writes the mobile string, true fills an empty agent with the mobile string, and false
        // fills it with the desktop string.
        if (!IsDefaultDeviceMobile.HasValue)
        {
            IsDefaultDeviceMobile = true;

            DefaultUserAgent =
                "Mozilla/5.0 (Linux; Android 6.0.1; Nexus 5X Build/MMB29P) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Mobile Safari/537.36 +https://dalrotix.com";
        }
        else if (IsDefaultDeviceMobile.Value)
        {
            if (DefaultUserAgent.IsNullOrEmpty())
                DefaultUserAgent =
                    "Mozilla/5.0 (Linux; Android 6.0.1; Nexus 5X Build/MMB29P) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Mobile Safari/537.36 +https://dalrotix.com";
            // Any agent carrying the product's own marker is overwritten with the current built-in
            // mobile string, which refreshes older built-in values, while a custom agent without
            // the marker is kept.
            if (DefaultUserAgent.IndexOf("+https://dalrotix.com", StringComparison.OrdinalIgnoreCase) > -1)
                DefaultUserAgent =
                    "Mozilla/5.0 (Linux; Android 6.0.1; Nexus 5X Build/MMB29P) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Mobile Safari/537.36 +https://dalrotix.com";
        }
        else
        {
            if (DefaultUserAgent.IsNullOrEmpty())
                DefaultUserAgent =
                    "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.com)";
            // Same refresh as the mobile branch, but it writes the desktop string, which also
            // carries a compatible token with the product name.
            if (DefaultUserAgent.IndexOf("+https://dalrotix.com", StringComparison.OrdinalIgnoreCase) > -1)
                DefaultUserAgent =
                    "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.com)";
        }

        if (!DefaultCrawlerType.HasValue)
        {
            DefaultCrawlerType = CrawlerType.Bot;
        }

        if (!DefaultDoHtmlTemplateAnalysis.HasValue)
        {
            DefaultDoHtmlTemplateAnalysis = true;
        }

        if (!MaxConsecutiveRateLimitRounds.HasValue)
        {
            MaxConsecutiveRateLimitRounds = DefaultMaxConsecutiveRateLimitRounds;
        }

        if (!RateLimitExhaustionAction.HasValue)
        {
            RateLimitExhaustionAction = Crawler.RateLimitExhaustionAction.Pause;
        }

        if (!RateLimitInitialCooldownSeconds.HasValue)
        {
            RateLimitInitialCooldownSeconds = DefaultRateLimitInitialCooldownSeconds;
        }

        if (!RateLimitMaxRecoverySeconds.HasValue)
        {
            RateLimitMaxRecoverySeconds = DefaultRateLimitMaxRecoverySeconds;
        }

        if (!MaxRateLimitAttemptsPerUrl.HasValue)
        {
            MaxRateLimitAttemptsPerUrl = DefaultMaxRateLimitAttemptsPerUrl;
        }

        // Bounds are the Min and Max constants declared below, and stored values are pulled back
        // into range. For example, an attempts-per-URL value of 1 becomes 3, and a recovery time
        // of 3600 seconds becomes 1800.
        MaxConsecutiveRateLimitRounds = Math.Clamp(MaxConsecutiveRateLimitRounds.Value, MinConsecutiveRateLimitRounds, MaxConsecutiveRateLimitRoundsLimit);
        RateLimitInitialCooldownSeconds = Math.Clamp(RateLimitInitialCooldownSeconds.Value, MinRateLimitInitialCooldownSeconds, MaxRateLimitInitialCooldownSeconds);
        RateLimitMaxRecoverySeconds = Math.Clamp(RateLimitMaxRecoverySeconds.Value, MinRateLimitMaxRecoverySeconds, MaxRateLimitMaxRecoverySeconds);
        MaxRateLimitAttemptsPerUrl = Math.Clamp(MaxRateLimitAttemptsPerUrl.Value, MinRateLimitAttemptsPerUrl, MaxRateLimitAttemptsPerUrlLimit);

        // A number stored outside the enum's defined values would otherwise pass the HasValue
        // check above, so it is replaced with Pause.
        if (!Enum.IsDefined(RateLimitExhaustionAction.Value))
        {
            RateLimitExhaustionAction = Crawler.RateLimitExhaustionAction.Pause;
        }

        if (Dpi == 0)
            Dpi = 1.0m;

        if (ZoomFactor == 0)
            ZoomFactor = 1.0m;

        // PageSize is kept between 1 and 250: 500 becomes 250, while 0 or -5 becomes 100.
        if (PageSize > 250)
            PageSize = 250;

        if (PageSize <= 0)
            PageSize = 100;

        if (TitleTooShort == 0)
            TitleTooShort = 40;

        if (TitleTooLong == 0)
            TitleTooLong = 60;

        if (MetaDescriptionTooShort == 0)
            MetaDescriptionTooShort = 110;

        // A zero first becomes 170 here, then the check below turns 170 into 230, so both an unset
        // value and a stored 170 end at 230.
        if (MetaDescriptionTooLong == 0)
            MetaDescriptionTooLong = 170;

        if (Header1TooShort == 0)
            Header1TooShort = 3;

        if (Header1TooLong == 0)
            Header1TooLong = 10;

        if (MetaDescriptionTooLong == 170)
            MetaDescriptionTooLong = 230;

        // A stored path list that contains "share" anywhere, in any case, triggers ResetExcluded,
        // which replaces both the path list and the host list, including any user edits.
        if (ExcludedPaths.IndexOf("share", StringComparison.OrdinalIgnoreCase) > -1)
        {
            ResetExcluded();
        }

        if (TrackingQueryParams.IsNullOrEmpty())
        {
            TrackingQueryParams = DefaultTrackingQueryParams;
        }

        if (SessionIdParams.IsNullOrEmpty())
        {
            SessionIdParams = DefaultSessionIdParams;
        }

        if (NonDescriptiveAnchorText.IsNullOrEmpty())
        {
            NonDescriptiveAnchorText = DefaultNonDescriptiveText;
        }

        // Must follow the NonDescriptiveAnchorText fill above, because an empty custom list is
        // seeded from that value.
        if (CustomNonDescriptiveText.IsNullOrEmpty())
        {
            CustomNonDescriptiveText = NonDescriptiveAnchorText;
        }

        if (Soft404sText.IsNullOrEmpty())
        {
            Soft404sText = DefaultSoft404sText;
        }

        if (ReportPrintFooterTemplate.IsNullOrEmpty())
        {
            // The spans use the pageNumber and totalPages classes that Chromium fills in when it
            // prints a PDF with a footer template, giving text such as "3 of 12".
            ReportPrintFooterTemplate =
                "<div style=\"color: lightgray; font-size: 10px; padding-top: 5px; text-align: center; width: 100%;\">\r\n                                <span class=\"pageNumber\"></span> of <span class=\"totalPages\"></span>\r\n                              </div>";
        }

        // Cleared on each setup, so no stored reason for queued audits carries over into a new
        // session.
        ReasonForQueuedAudits = string.Empty;
    }

    /// <summary>
    /// Can be called any number of times: the Admin key is created only once, and later calls see
    /// the existing entry and do nothing.
    /// </summary>
    public void AddAdminSecretKeyIfMissing()
    {
        // Looks only at Name, so an entry named Admin with a different Id still counts as present.
        if (ServerKeys.Any(k => k.Name == "Admin") is false)
        {
            ServerKeys.Add(new ServerKey { Id = "Admin", Name = "Admin", Key = CreateSecretKey() });
        }
    }

    /// <summary>
    /// Builds a 24-character key from 62 letters and digits, which gives about 143 bits of
    /// randomness (24 × log2 62).
    /// </summary>
    public static string CreateSecretKey()
    {
        const string chars = @"ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        var strResult = new char[24];
        for (var i = 0; i < strResult.Length; i++)
        {
            // RandomNumberGenerator.GetInt32 returns an unbiased value in the range 0 to 61, so
            // each character is chosen evenly.
            strResult[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
        }

        return new string(strResult);
    }

    /// <summary>
    /// Resets ScreenTime to 0 whenever the stored date is not today's local date, whether that date
    /// is earlier or later; when the date is today, the running count is left alone.
    /// </summary>
    public void SyncScreenTimeDate()
    {
        if (!ScreenTimeDate.HasValue)
        {
            // First run
            ScreenTimeDate = DateTime.Today;
            ScreenTime = 0;
            return;
        }

        if (ScreenTimeDate.Value == DateTime.Today)
        {
            return;
        }

        // For example, a stored date of the previous day becomes today and the counter goes back
        // to 0.
        ScreenTimeDate = DateTime.Today;
        ScreenTime = 0;
    }

    /// <summary>
    /// Fills only the tracking, session-id and non-descriptive anchor lists, and does not clear any
    /// status flags. This makes it a narrower version of the string filling in SetupDefaults,
    /// leaving Soft404sText and CustomNonDescriptiveText untouched.
    /// </summary>
    public void UpdateDefaultStrings()
    {
        if (TrackingQueryParams.IsNullOrEmpty())
        {
            // New property that may need adding in upgrades.
            TrackingQueryParams = DefaultTrackingQueryParams;
        }

        if (SessionIdParams.IsNullOrEmpty())
        {
            // New property that may need adding in upgrades.
            SessionIdParams = DefaultSessionIdParams;
        }

        if (NonDescriptiveAnchorText.IsNullOrEmpty())
        {
            // New property that may need adding in upgrades.
            NonDescriptiveAnchorText = DefaultNonDescriptiveText;
        }
    }

    /// <summary>
    /// Overwrites both exclusion lists with the built-in CRLF-separated defaults; some entries are
    /// bare words or path fragments rather than full host names.
    /// </summary>
    public void ResetExcluded()
    {
        ExcludedHosts =
            "addthis.com\r\nadnxs.com\r\nadblockanalytics.com\r\nbing.com\r\nbufferapp.com\r\ndelicious.com\r\ndigg.com\r\ndisqus.com\r\ndisqusads.com\r\ndoubleclick\r\nfacebook.com\r\nfacebook.net\r\nfancy.com\r\nfbcdn.net\r\nflipboard.com\r\nfullstory.com\r\ngetclicky.com\r\ngetdrip.com\r\ngetsitecontrol.com\r\ngoogleadservices\r\ngoogle-analytics.com\r\ngoogleapis.com\r\ngoogle.com\r\ngoogle.co.uk\r\ngoogletagmanager.com\r\ngravatar.com\r\ngstatic.com\r\nheapanalytics.com\r\nhotjar.com\r\ntrack.hubspot.com\r\ninstagram.com\r\nlinkedin.com\r\nnr-data.net\r\noptimizely.com\r\np.typekit.net\r\npinterest.com\r\nreddit.com\r\nsegment.com\r\nsharethis.com\r\nstumbleupon.com\r\nthefancy.com\r\ntwitter.com\r\ntumblr.com\r\ntwimg.com\r\nwhatsapp.com\r\nwistia.com\r\nyandex.ru\r\nyimg.com\r\nyoutube.com\r\nytimg.com\r\naddtoany.com";

        // Unlike the host list, this value ends with a trailing CRLF.
        ExcludedPaths =
            "track.js\r\nwatch.js\r\nanalytics.js\r\nywa.js\r\npiwik.js\r\npiwik.php\r\ntracker.js\r\nimpression\r\n/track/\r\n/record/\r\n/event/\r\nanalytics\r\nintent/tweet\r\nads/user\r\n";
    }

    /// <summary>
    /// Returns licence and server identity fields to a free, single-user state; settings unrelated
    /// to the server and licence keep their values.
    /// </summary>
    public void ResetServerDefaults()
    {
        MaximumUsers = 1;
        UpdateAvailable = false;
        ServerName = null;
        ForceUpdate = false;
        ServerId = 0;
        CloudArchiving = false;
        EnableAutoArchiving = false;
        // Sets the two ids to 0, not null, even though both properties are nullable.
        UserId = 0;
        SubscriptionLicenseId = 0;
        LicenseChecked = false;
        LicenseOwnerEmail = null;
        Email = null;
        FirstName = null;
        LastName = null;
        LicenseType = LicenseType.Free;
    }

    /// <summary>
    /// The defaults below are applied by SetupDefaults when a value is null, and the Min and Max
    /// constants are the clamp bounds it uses.
    /// </summary>
    public const int DefaultMaxConsecutiveRateLimitRounds = 3;
    public const RateLimitExhaustionAction DefaultRateLimitExhaustionAction = Crawler.RateLimitExhaustionAction.Pause;
    public const int DefaultRateLimitInitialCooldownSeconds = 30;
    /// <summary>
    /// 15 × 60 = 900 seconds, inside the clamp range of 60 to 1800.
    /// </summary>
    public const int DefaultRateLimitMaxRecoverySeconds = 15 * 60;
    public const int DefaultMaxRateLimitAttemptsPerUrl = 3;

    public const int MinConsecutiveRateLimitRounds = 1;
    public const int MaxConsecutiveRateLimitRoundsLimit = 5;
    public const int MinRateLimitInitialCooldownSeconds = 5;
    public const int MaxRateLimitInitialCooldownSeconds = 60;
    public const int MinRateLimitMaxRecoverySeconds = 60;
    public const int MaxRateLimitMaxRecoverySeconds = 30 * 60;
    /// <summary>
    /// The minimum of 3 equals the default, so a stored value of 1 or 2 is raised to the default.
    /// </summary>
    public const int MinRateLimitAttemptsPerUrl = 3;
    public const int MaxRateLimitAttemptsPerUrlLimit = 10; 

    /// <summary>
    /// One phrase per line; SetupDefaults copies this text into NonDescriptiveAnchorText when that
    /// field is empty, and then, through that field, into CustomNonDescriptiveText.
    /// </summary>
    public const string DefaultNonDescriptiveText =
        @"click here
click this
find out more
go
here
learn more
more
over here
read here
read more
right here
start
this";

    /// <summary>
    /// One phrase per line, copied into Soft404sText when that field is empty.
    /// </summary>
    public const string DefaultSoft404sText =
        @"0 results
404 Not Found
404 error
410 Not Found
cannot find the page
cannot seem to find that page
could not find that page
could not find the page
could not find what you're looking for
can't find the page
can't seem to find that page
couldn't find that page
couldn't find the page
couldn't find what you're looking for
error 404
error occurred
no products found
no results found
no results found
no search results
page can't be found
page cannot be displayed
page couldn't be found
page doesn't exist
page no longer exists
page not found
page which no longer exists
page you are looking for cannot be found
page you are looking for does not exist
page you are looking for doesn't exist
page you requested can't be found
page you requested couldn't be found
page you requested does not exist
page you requested was not found
page you were looking for is not here
page you're looking for cannot be found
page you're looking for does not exist
page you're looking for doesn't exist
requested URL was not found
resource not found
search returned no results
unable to locate the requested page";

    /// <summary>
    /// Parameter names, one per line, used to fill SessionIdParams when it is empty.
    /// </summary>
    public const string DefaultSessionIdParams =
        @"aspsessionid
cgisessionid
cgisessid
phpsessid
phpsession-id
phpsessionid
phpbb2mysql_sid
aspsession-id
asp.net_sessionid
jsessionid
jsessid
jsession_id
j-sessionid
sid
c-id
cfid
cftoken
cid
cust-id
hid
identity
j-sid
jid
jsid
j_id
kses
ksid
lid
p-sid
pid
procid
proc_id
secid
secure-id
secureid
seskey
sessid
session-id
session-key
sessionid
sessionkey
session_id
sidentityskey
ssid
ss_id
s_id
x-id
xid
x_id
zid";

    /// <summary>
    /// Query parameter names, one per line, used to fill TrackingQueryParams when it is empty.
    /// </summary>
    public const string DefaultTrackingQueryParams =
        @"_ga
_gl
utm_id
utm_source
utm_medium
utm_term
utm_content
utm_campaign";
}
