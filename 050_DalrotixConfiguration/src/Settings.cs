/*
 * Keeps the application's configuration as one mutable object: license and account details, crawl
 * defaults, report printing options, update state, archiving periods, webhook and cloud settings,
 * and the list of servers. The constructor fills defaults for a new instance, while SetupDefaults
 * repairs an instance whose values came from elsewhere by replacing zero, null or empty fields,
 * clamping the page size, refreshing the built-in user agents and clearing flags about the current
 * run. ResetExcluded, UpdateDefaultStrings, SyncScreenTimeDate and ResetServerDefaults each
 * rewrite one group of fields in place, and the long string constants supply newline-separated
 * default lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Dalrotix.Common.Extensions;
using Dalrotix.Configuration.Crawler;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Configuration;
using Dalrotix.License.Abstractions.Server;
using Serilog.Events;

namespace Dalrotix.Configuration
{
    public sealed class Settings : ILicenseSettings
    {
        public static LogEventLevel DefaultDesktopSeqLogEventLevel = LogEventLevel.Information;
        public static LogEventLevel DefaultDesktopFileLogEventLevel = LogEventLevel.Warning;

        public static LogEventLevel DefaultCloudSeqLogEventLevel = LogEventLevel.Information;
        public static LogEventLevel DefaultCloudFileLogEventLevel = LogEventLevel.Warning;

        /// <summary>
        /// Mutable static archive retention periods in days; the constructor copies them into the
        /// ArchiveDaysInterval properties, so changing one affects only instances built afterwards.
        /// </summary>
        public static int DefaultArchiveDailyDays = 30;
        public static int DefaultArchiveWeeklyDays = 60;
        public static int DefaultArchiveMonthlyDays = 110;
        public static int DefaultArchiveFortnightlyDays = 90;
        public static int DefaultArchiveQuarterlyDays = 276;

        public static int DefaultLicenseExpiredGracePeriodDays = 15;

        /// <summary>
        /// Sets the defaults for a new instance: desktop mode, archive periods from the static
        /// defaults, SEO length thresholds, all report print sections switched on, and both
        /// exclusion lists through ResetExcluded.
        /// </summary>
        public Settings()
        {
            Mode = Mode.Desktop;

            ArchiveDaysIntervalDays = DefaultArchiveDailyDays;
            ArchiveDaysIntervalWeekly = DefaultArchiveWeeklyDays;
            ArchiveDaysIntervalMonthly = DefaultArchiveMonthlyDays;
            ArchiveDaysIntervalFortnightly = DefaultArchiveFortnightlyDays;
            ArchiveDaysIntervalQuarterly = DefaultArchiveQuarterlyDays;

            Locale = "en-GB";

            // These match the values SetupDefaults ends with when a threshold is zero; for
            // MetaDescriptionTooLong that is 230, which it reaches by way of 170.
            TitleTooShort = 40;
            TitleTooLong = 60;
            MetaDescriptionTooShort = 110;
            MetaDescriptionTooLong = 230;
            Header1TooShort = 3;
            Header1TooLong = 10;

            // Five here, whereas ResetServerDefaults sets one.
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

            // Inside the 1 to 250 range that SetupDefaults enforces.
            PageSize = 100;

            DisableHardwareAcceleration = false;
            
            Servers = new List<Server>();

            // Leaves ExcludedHosts and ExcludedPaths filled, so the IndexOf check on ExcludedPaths
            // in SetupDefaults has a string to search on a new instance.
            ResetExcluded();
        }

        /// <summary>
        /// Set up default values for uninitialized fields, and clear specific fields (they may a default value but should be refreshed when app starts)
        /// </summary>
        public void SetupDefaults()
        {
            // Flags about the current run are cleared on every call, whatever was stored, so the
            // license and update checks have to set them again.
            LicenseChecked = false;
            LicenseServerConnectionFailed = false;
            UpdateAvailableLastChecked = null;

            UpdateAvailable = false;
            ForceUpdate = false;

            PauseAllAudits = false;

            // Null means no backup failure is recorded; any earlier failure timestamps are
            // dropped.
            AwsMainDbBackupFailed = null;
            AwsAuditDbBackupsFailed = null;

            // A missing formatting object is replaced by one with the built-in colours and
            // options; an existing one is kept untouched.
            if (GoogleSheetsFormattingSettings == null)
            {
                GoogleSheetsFormattingSettings = new GoogleSheetsFormattingSettings();
            }

            // An unset device choice becomes mobile and overwrites DefaultUserAgent with the
            // mobile constant, even if an agent string was stored.
            if (!IsDefaultDeviceMobile.HasValue)
            {
                IsDefaultDeviceMobile = true;
                DefaultUserAgent = WebsiteAuditorConstants.DalrotixMobileUserAgent;
            }
            else
            {
                // if it's default, force mobile device
                if (IsDefaultDeviceMobile.GetValueOrDefault())
                {
                    // An empty agent is filled from the constant that matches the chosen device.
                    if (DefaultUserAgent.IsNullOrEmpty())
                    {
                        DefaultUserAgent = WebsiteAuditorConstants.DalrotixMobileUserAgent;
                    }
                    // A stored agent containing the product's URL marker is treated as one of the
                    // built-in agents and replaced by the current constant; an agent without the
                    // marker is kept as the user's own. Example: a mobile setting that holds the
                    // desktop constant gets the mobile constant, because the desktop string
                    // contains the marker too.
                    if (DefaultUserAgent.IndexOf("+https://dalrotix.com") > -1)
                    {
                        DefaultUserAgent = WebsiteAuditorConstants.DalrotixMobileUserAgent;
                    }
                }
                else
                {
                    // Same two checks as the mobile branch, using the desktop constant.
                    if (DefaultUserAgent.IsNullOrEmpty())
                    {
                        DefaultUserAgent = WebsiteAuditorConstants.DalrotixDesktopUserAgent;
                    }
                    if (DefaultUserAgent.IndexOf("+https://dalrotix.com") > -1)
                    {
                        DefaultUserAgent = WebsiteAuditorConstants.DalrotixDesktopUserAgent;
                    }
                }
            }

            // Only an unset crawler type becomes Bot; a chosen type is never changed here.
            if (!DefaultCrawlerType.HasValue)
            {
                DefaultCrawlerType = CrawlerType.Bot;
            }

            // Dpi and ZoomFactor start at 1.0 from their initializers, so a zero here is read as
            // missing and goes back to 1.0.
            if (Dpi == 0)
            {
                Dpi = 1.0m;
            }

            if (ZoomFactor == 0)
            {
                ZoomFactor = 1.0m;
            }

            // PageSize is clamped: 500 becomes 250, 0 or -3 becomes 100, and values from 1 to 250
            // are kept.
            if (PageSize > 250)
            {
                PageSize = 250;
            }

            if (PageSize <= 0)
            {
                PageSize = 100;
            }

            // Each SEO length threshold that is zero goes back to a default; any nonzero value is
            // kept as stored, even a minimum above its maximum.
            if (TitleTooShort == 0)
            {
                TitleTooShort = 40;
            }
            if (TitleTooLong == 0)
            {
                TitleTooLong = 60;
            }
            if (MetaDescriptionTooShort == 0)
            {
                MetaDescriptionTooShort = 110;
            }
            if (MetaDescriptionTooLong == 0)
            {
                // Zero becomes 170 here, and the check below then lifts it to 230.
                MetaDescriptionTooLong = 170;
            }
            if (Header1TooShort == 0)
            {
                Header1TooShort = 3;
            }
            if (Header1TooLong == 0)
            {
                Header1TooLong = 10;
            }

            // Any 170, whether just filled in or stored by the user, is raised to 230; a stored
            // 169 or 171 is left alone.
            if (MetaDescriptionTooLong == 170)
            {
                MetaDescriptionTooLong = 230;
            }

            // A case-insensitive match of "share" anywhere in ExcludedPaths, for example an entry
            // /Share/, resets both exclusion lists, custom ExcludedHosts included; the default
            // paths do not contain "share", so after the reset this check no longer fires.
            if (ExcludedPaths.IndexOf("share", StringComparison.OrdinalIgnoreCase) > -1)
            {
                ResetExcluded();
            }

            // Null or empty lists are refilled from the string constants below; non-empty user
            // lists stay as they are.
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
            // Runs after NonDescriptiveAnchorText has been filled, so an empty custom list copies
            // the default list rather than another empty value.
            if (CustomNonDescriptiveText.IsNullOrEmpty())
            {
                CustomNonDescriptiveText = NonDescriptiveAnchorText;
            }

            if (Soft404sText.IsNullOrEmpty())
            {
                Soft404sText = DefaultSoft404sText;
            }

            // Only an empty footer template is replaced, so a custom one survives; the default
            // centres the page number and total page count in small light grey text.
            if (ReportPrintFooterTemplate.IsNullOrEmpty())
            {
                ReportPrintFooterTemplate = @"<div style=""color: lightgray; font-size: 10px; padding-top: 5px; text-align: center; width: 100%;"">
                                <span class=""pageNumber""></span> of <span class=""totalPages""></span>
                              </div>";
            }
                

            // Cleared on every call, so a queue reason from an earlier run does not carry over.
            ReasonForQueuedAudits = string.Empty;
        }

        /// <summary>
        /// Looks for an entry by Name, not Id, and adds one with a fresh key only when none is
        /// named Admin; an existing key is never regenerated, and AdminSecretKey is not touched.
        /// </summary>
        public void AddAdminSecretKeyIfMissing()
        {
            if (!ServerKeys.Any(k => k.Name == "Admin"))
            {
                ServerKeys.Add(new ServerKey {Id = "Admin", Name = "Admin", Key = CreateSecretKey()});
            }
        }

        /// <summary>
        /// Builds a 24-character key from 62 letters and digits, so there are 62^24 possible keys.
        /// </summary>
        public static string CreateSecretKey()
        {
            var alphabets = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var key = new char[24];

            for (int i = 0; i < key.Length; i++)
            {
                // RandomNumberGenerator.GetInt32 returns an index from 0 to 61 with equal chance,
                // and each character is drawn independently.
                key[i] = alphabets[RandomNumberGenerator.GetInt32(alphabets.Length)];
            }

            return new string(key);
        }

        /// <summary>
        /// Keeps ScreenTime as a per-day counter: when the stored date is missing or differs from
        /// today's local date, the date becomes today and the counter restarts at 0; on the same
        /// day both stay unchanged.
        /// </summary>
        public void SyncScreenTimeDate()
        {
            if (!ScreenTimeDate.HasValue)
            {
                ScreenTimeDate = DateTime.Today;
                ScreenTime = 0;
                return;
            }

            // DateTime.Today is midnight, so a stored date that has a time part counts as a
            // different day and resets the counter.
            if (ScreenTimeDate.Value == DateTime.Today)
            {
                return;
            }

            // if we are on a different day, reset screen time
            ScreenTimeDate = DateTime.Today;
            ScreenTime = 0;
        }

        /// <summary>
        /// Refills only those of the three list strings that are null or empty, a subset of
        /// SetupDefaults; it leaves CustomNonDescriptiveText and Soft404sText alone and clears no
        /// flags.
        /// </summary>
        public void UpdateDefaultStrings()
        {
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
        }

        /// <summary>
        /// Overwrites both exclusion lists with the built-in defaults, discarding user edits; each
        /// entry sits on its own line, hosts as domain names or name fragments and paths as file
        /// names or path fragments.
        /// </summary>
        public void ResetExcluded()
        {
            ExcludedHosts = @"addthis.com
adnxs.com
adblockanalytics.com
bing.com
bufferapp.com
delicious.com
digg.com
disqus.com
disqusads.com
doubleclick
facebook.com
facebook.net
fancy.com
fbcdn.net
flipboard.com
fullstory.com
getclicky.com
getdrip.com
getsitecontrol.com
googleadservices
google-analytics.com
googleapis.com
google.com
google.co.uk
googletagmanager.com
gravatar.com
gstatic.com
heapanalytics.com
hotjar.com
track.hubspot.com
instagram.com
linkedin.com
nr-data.net
optimizely.com
p.typekit.net
pinterest.com
reddit.com
segment.com
sharethis.com
stumbleupon.com
thefancy.com
twitter.com
tumblr.com
twimg.com
whatsapp.com
wistia.com
yandex.ru
yimg.com
youtube.com
ytimg.com
addtoany.com";

            ExcludedPaths = @"track.js
watch.js
analytics.js
ywa.js
piwik.js
piwik.php
tracker.js
impression
/track/
/record/
/event/
analytics
intent/tweet
ads/user
";
        }

        /// <summary>
        /// Puts the account, license and server identity fields into a signed-out state: ids become
        /// 0 rather than null, names and emails null, license type None, archiving off and the user
        /// limit 1. Crawl, report and other settings are untouched.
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
            UserId = 0;
            SubscriptionLicenseId = 0;
            LicenseChecked = false;
            LicenseOwnerEmail = null;
            Email = null;
            FirstName = null;
            LastName = null;
            LicenseType = LicenseType.None;
        }

        /// <summary>
        /// Default anchor texts, one per line, used when NonDescriptiveAnchorText is empty.
        /// </summary>
        public const string DefaultNonDescriptiveText = @"click here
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
        /// Default phrases for Soft404sText, one per line, used by SetupDefaults when that text is
        /// empty.
        /// </summary>
        public const string DefaultSoft404sText = @"0 results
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
        /// Default query parameter names for SessionIdParams, one per line.
        /// </summary>
        public const string DefaultSessionIdParams = @"aspsessionid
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
        /// Default query parameter names for TrackingQueryParams, one per line.
        /// </summary>
        public const string DefaultTrackingQueryParams = @"_ga
_gl
utm_id
utm_source
utm_medium
utm_term
utm_content
utm_campaign";


        public int Id { get; set; }

        /// <summary>
        /// Nullable, yet ResetServerDefaults sets 0 rather than null.
        /// </summary>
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

        public string SerializedServers { get; set; }
        public string SerializedServerKeys { get; set; }

        public bool ReceiveUpdates { get; set; }
        public bool ReceiveUpdatesSet { get; set; }
        public bool LoadOnStartup { get; set; }

        public bool RunMissedScheduledAudits { get; set; }
        public bool DisableScheduledAudits { get; set; }

        public DateTime? LicenseExpiryDate { get; set; }

        public string MachineId { get; set; }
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

        /// <summary>
        /// Items per page; SetupDefaults keeps it between 1 and 250.
        /// </summary>
        public int PageSize { get; set; }

        public int MaximumHtmlThreads { get; set; }
        public int MaximumChromeThreads { get; set; }
        public int TimeToPauseWhenMaximumMemoryReached { get; set; } = 1;
        public int TimeToPauseWhenMaximumCpuReached { get; set; } = 1;

        /// <summary>
        /// The day that ScreenTime belongs to; SyncScreenTimeDate keeps the two in step.
        /// </summary>
        public DateTime? ScreenTimeDate { get; set; }
        public int ScreenTime { get; set; }

        /// <summary>
        /// Newline-separated lists that ResetExcluded fills.
        /// </summary>
        public string ExcludedHosts { get; set; }
        public string ExcludedPaths { get; set; }
        public string CustomNonDescriptiveText { get; set; }

        /// <summary>
        /// Null means no device choice has been made, and SetupDefaults then picks mobile.
        /// </summary>
        public bool? IsDefaultDeviceMobile { get; set; }
        public string DefaultUserAgent { get; set; }
        /// <summary>
        /// Null is replaced by Bot in SetupDefaults.
        /// </summary>
        public CrawlerType? DefaultCrawlerType { get; set; }
        public string CustomUserAgent { get; set; }
        public string CustomBotUserAgent { get; set; }
        public bool PrioritizeSlowerAudits { get; set; } = true;
        public string DefaultAcceptLanguage { get; set; }

        /// <summary>
        /// Recommendation settings
        /// </summary>
        public int TitleTooShort { get; set; }
        public int TitleTooLong { get; set; }
        public int MetaDescriptionTooShort { get; set; }
        public int MetaDescriptionTooLong { get; set; }
        public int Header1TooShort { get; set; }
        public int Header1TooLong { get; set; }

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
        public int ReportPrintMarginBottom { get; set; } = 60;
        public string ReportPrintHeaderTemplate { get; set; }
        public string ReportPrintFooterTemplate { get; set; }

        public bool PauseAllAudits { get; set; }

        public ConcurrentAuditQueue ConcurrentAuditQueue { get; set; }

        public bool DisableHardwareAcceleration { get; set; }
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

        /// <summary>
        /// Both start at 1.0, and SetupDefaults turns a zero back into 1.0.
        /// </summary>
        public decimal ZoomFactor { get; set; } = 1.0m;
        public decimal Dpi { get; set; } = 1.0m;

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

        public bool DisableMemoryWarnings { get; set; }
        public bool DisableLowDiskWarnings { get; set; }

        public string WebhookSecretKey { get; set; }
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
        public string AwsRegion { get; set; } = "EUWest1";
        public DateTime? AwsMainDbBackupFailed { get; set; }
        public DateTime? AwsAuditDbBackupsFailed { get; set; }
        public bool EnableArchiving { get; set; }
        public bool CloudArchiving { get; set; }
        public bool EnableAutoArchiving { get; set; }
        public bool LegacyArchivingServiceRunning { get; set; }
        public int MaximumUsers { get; set; }
        /// <summary>
        /// Assigned again in the constructor, so a new instance starts with an empty list.
        /// </summary>
        public List<Server> Servers { get; set; } = new List<Server>();
        /// <summary>
        /// Holds the Admin entry that AddAdminSecretKeyIfMissing adds.
        /// </summary>
        public List<ServerKey> ServerKeys { get; set; } = new List<ServerKey>();

        public int ServerId { get; set; }
        public string ServerIpAddress { get; set; }

        /// <summary>
        /// Read-only alias for the weekly archive period, 60 days unless changed.
        /// </summary>
        public int ArchiveDaysDefault => ArchiveDaysIntervalWeekly;
        public int ArchiveDaysIntervalDays { get; set; }
        public int ArchiveDaysIntervalWeekly { get; set; }
        public int ArchiveDaysIntervalMonthly { get; set; }
        public int ArchiveDaysIntervalQuarterly { get; set; }
        public int ArchiveDaysIntervalFortnightly { get; set; }
        
        public string AdminSecretKey { get; set; }

        public bool EnableApplicationLogging { get; set; }
        public bool EnableAuditLogging { get; set; }
        public bool EnableServerWideApiAccess { get; set; }

        public LogEventLevel LoggingEventLevel { get; set; } = LogEventLevel.Warning;

        /// <summary>
        /// Set to the local time at which the instance is constructed.
        /// </summary>
        public DateTime LastCheckNewWebsiteAuditCheck { get; set; } = DateTime.Now;

        public string TimeZoneId { get; set; }

        public int Processors { get; set; }
        public int MaxThreads { get; set; }

        public Mode Mode { get; set; }

        public bool AddedMissingRedisDeletionRecords { get; set; }
    }
}
