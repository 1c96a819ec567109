/*
 * Holds the application's persisted configuration: user and license details, data and log
 * directories, proxy and port settings, crawler defaults, SEO length thresholds, report print
 * options and update state. The constructor fills in built-in defaults, loads the default host and
 * path exclusion lists and records whether the audit data directory exists. SetupDefaults is a
 * separate pass over an already populated instance. It fills values left empty or zero, clamps the
 * page size, rewrites built-in user agents and replaces stored exclusion lists that contain
 * "share". It also turns logging off and clears the license-checked flag every time it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dalrotix.Common.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.License.Abstractions;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Configuration
{
    internal class Settings
    {
        public int Id { get; set; }

        public int? UserId { get; set; }

        public int? SubscriptionLicenseId { get; set; }

        public LicenseType LicenseType { get; set; }

        public string Email { get; set; }

        public string LicenseOwnerEmail { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }
        
        public string RootDomain { get; set; }

        public bool ReceiveUpdates { get; set; }

        public bool ReceiveUpdatesSet { get; set; } = false;

        public bool LoadOnStartup { get; set; }

        public bool RunMissedScheduledAudits { get; set; }

        public bool DisableScheduledAudits { get; set; }

        public DateTime? LicenseExpiryDate { get; set; }

        public string MachineId { get; set; }

        public string MachineName { get; set; }

        public bool? UserAlreadyHadTrial { get; set; }
        public string DataDirectoryPath { get; set; }

        public string AuditDataDirectory { get; set; }

        public string LogFileDirectory { get; set; }

        public bool AuditDataDirectoryExists { get; set; }

        public int ApplicationPort { get; set; }

        public int JavaScriptServerPort { get; set; }

        public bool FirewallRulesAdded { get; set; }

        public string ProxyHost { get; set; }

        public int ProxyPort { get; set; }

        public string ProxyUsername { get; set; }

        public string ProxyPassword { get; set; }

        public int PageSize { get; set; }

        public int MaxThreads { get; set; }

        public List<string> Onboarding { get; set; }

        public string SerializedOnboarding { get; set; }

        public string ExcludedHosts { get; set; }

        public string ExcludedPaths { get; set; }

        public string CustomNonDescriptiveText { get; set; }

        public bool? IsDefaultDeviceMobile { get; set; }

        public string DefaultUserAgent { get; set; }

        public CrawlerType? DefaultCrawlerType { get; set; }

        public string CustomUserAgent { get; set; }

        public string CustomBotUserAgent { get; set; }

        public string DefaultAcceptLanguage { get; set; }

        public int TitleTooShort { get; set; }

        public int TitleTooLong { get; set; }

        public int MetaDescriptionTooShort { get; set; }

        public int MetaDescriptionTooLong { get; set; }

        public int Header1TooShort { get; set; }

        public int Header1TooLong { get; set; }

        public int Processors { get; set; }

        public int MaxiumumThreads { get; set; }

        public bool LoggingEnabled { get; set; }

        public bool LicenseChecked { get; set; }

        public bool ReportPrintTitle { get; set; }

        public bool ReportPrintHints { get; set; }

        public bool ReportPrintPassedHints { get; set; }

        public bool ReportPrintScore { get; set; }

        public bool ReportPrintCharts { get; set; }

        public bool ReportPrintDataTables { get; set; }

        public bool ReportPrintCoverPage { get; set; }

        public string ReportPrintCompanyName { get; set; }

        public string ReportPrintCompanyLogo { get; set; }

        public bool ReportPrintPageNumbers { get; set; }

        public bool DisableHardwareAcceleration { get; set; }

        public bool ExportAllWebsiteAuditReports { get; set; }

        public string Locale { get; set; }

        public bool UpdateAvailable { get; set; }

        public bool ForceUpdate { get; set; }

        public string CustomerVersion { get; set; }

        public string NewVersion { get; set; }

        public DateTime? UpdateAvailableLastChecked { get; set; }

        public string ChromePath { get; set; }

        public string IgnoredHints { get; set; }

        public bool UpdatedMobileAudits { get; set; }

        /// <summary>
        /// ZoomFactor and Dpi start at 1.0, and SetupDefaults puts 1.0 back whenever either holds
        /// 0.
        /// </summary>
        public decimal ZoomFactor { get; set; } = 1.0m;

        public decimal Dpi { get; set; } = 1.0m;

        /// <summary>
        /// Sets the same threshold and page size defaults that SetupDefaults falls back to, except
        /// MetaDescriptionTooLong, which starts directly at 230. Processors is taken from the
        /// current machine's Environment.ProcessorCount each time an instance is created.
        /// </summary>
        public Settings()
        {
            Locale = "en-GB";
            TitleTooShort = 40;
            TitleTooLong = 60;
            MetaDescriptionTooShort = 110;
            MetaDescriptionTooLong = 230;
            Header1TooShort = 3;
            Header1TooLong = 10;
            ReportPrintCoverPage = true;
            ReportPrintPageNumbers = true;
            ReportPrintTitle = true;
            ReportPrintHints = true;
            ReportPrintPassedHints = true;
            ReportPrintScore = true;
            ReportPrintCharts = true;
            ReportPrintDataTables = true;
            PageSize = 100;
            Onboarding = new List<string>();
            DisableHardwareAcceleration = false;
            Processors = Environment.ProcessorCount;
            ResetExcluded();
            // AuditDataDirectory has not been assigned at this point, so Directory.Exists receives
            // null and returns false. The flag stays false until this method is called again after
            // the path is set.
            CheckAuditDataDirectoryExists();
        }

        /// <summary>
        /// Run after the stored values have been loaded, because every step tests the current value
        /// before replacing it. Running it twice gives the same result as running it once.
        /// </summary>
        public void SetupDefaults()
        {
            LicenseChecked = false;

            // With no device preference stored, the device defaults to mobile and the mobile user
            // agent is set unconditionally.
            if (!IsDefaultDeviceMobile.HasValue)
            {
                IsDefaultDeviceMobile = true;
                DefaultUserAgent =
                    "Mozilla/5.0 (Linux; Android 6.0.1; Nexus 5X Build/MMB29P) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/41.0.2272.96 Mobile Safari/537.36 +https://dalrotix.com";
            }
            else if (IsDefaultDeviceMobile.Value)
            {
                if (DefaultUserAgent.IsNullOrEmpty())
                {
                    DefaultUserAgent =
                        "Mozilla/5.0 (Linux; Android 6.0.1; Nexus 5X Build/MMB29P) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/41.0.2272.96 Mobile Safari/537.36 +https://dalrotix.com";
                }

                // Any agent that carries the product marker is treated as a built-in string and
                // overwritten with the current mobile agent. An agent without the marker is a
                // custom one and is left untouched.
                if (DefaultUserAgent.IndexOf("+https://dalrotix.com") > -1)
                {
                    DefaultUserAgent =
                        "Mozilla/5.0 (Linux; Android 6.0.1; Nexus 5X Build/MMB29P) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/41.0.2272.96 Mobile Safari/537.36 +https://dalrotix.com";
                }
            }
            else
            {
                // The desktop branch follows the same two steps as the mobile branch, but with the
                // desktop agent string.
                if (DefaultUserAgent.IsNullOrEmpty())
                {
                    DefaultUserAgent =
                        "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/77.0.3835.0 Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.com)";
                }

                if (DefaultUserAgent.IndexOf("+https://dalrotix.com") > -1)
                {
                    DefaultUserAgent =
                        "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/77.0.3835.0 Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.com)";
                }
            }

            // Only an unset crawler type gets the Outwit default. A stored value is kept.
            if (!DefaultCrawlerType.HasValue)
            {
                DefaultCrawlerType = CrawlerType.Outwit;
            }

            if (Dpi == 0)
            {
                Dpi = 1.0m;
            }

            if (ZoomFactor == 0)
            {
                ZoomFactor = 1.0m;
            }

            // This bounds PageSize to 1 to 250. For example, 300 becomes 250, while 0 or -5
            // becomes 100, and 250 itself is kept.
            if (PageSize > 250)
            {
                PageSize = 250;
            }
            
            if (PageSize <= 0)
            {
                PageSize = 100;
            }

            //default values for new settings
            if (TitleTooShort == 0)
            {
                // Each threshold stored as 0 gets the constructor's default, except
                // MetaDescriptionTooLong, which goes through two steps below.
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

            // A zero MetaDescriptionTooLong first becomes 170 above and then 230 here. A stored
            // 170 also ends as 230, so 170 can never survive this method.
            if (MetaDescriptionTooLong == 170)
            {
                MetaDescriptionTooLong = 230;
            }

            // This applies the new Excluded before it gets to any UI
            if (ExcludedPaths.IndexOf("share", StringComparison.OrdinalIgnoreCase) > -1)
            {
                // This relies on ExcludedPaths being non-null, which the constructor ensures
                // through ResetExcluded. The default path list contains no "share", so once the
                // reset has run, this check does not fire again for it. Custom host entries are
                // lost along with the paths, because both lists are reset.
                ResetExcluded();
            }

            // Logging is switched off on every setup pass regardless of the stored value.
            LoggingEnabled = false;
        }

        /// <summary>
        /// Refreshes the cached flag from the file system. Call it again whenever
        /// AuditDataDirectory changes, since nothing else updates the flag.
        /// </summary>
        public void CheckAuditDataDirectoryExists()
        {
            AuditDataDirectoryExists = Directory.Exists(AuditDataDirectory);
        }

        /// <summary>
        /// Overwrites both exclusion lists with newline-separated defaults, discarding whatever was
        /// stored before. Host entries mix full domains, a wildcard form such as "*.disqus.com" and
        /// bare fragments such as "doubleclick".
        /// </summary>
        public void ResetExcluded()
        {
            ExcludedHosts =
                "addthis.com\nadnxs.com\nadblockanalytics.com\nbing.com\nbufferapp.com\ndelicious.com\ndigg.com\ndisqus.com\n*.disqus.com\ndisqusads.com\ndoubleclick\nfacebook.com\nfacebook.net\nfancy.com\nfbcdn.net\nflipboard.com\nfullstory.com\ngetclicky.com\ngetdrip.com\ngetsitecontrol.com\ngoogleadservices\ngoogle-analytics.com\ngoogleapis.com\ngoogle.com\ngoogle.co.uk\ngoogletagmanager.com\ngravatar.com\ngstatic.com\nheapanalytics.com\nhotjar.com\ntrack.hubspot.com\ninstagram.com\nlinkedin.com\nnr-data.net\noptimizely.com\np.typekit.net\npinterest.com\nreddit.com\nsegment.com\nsharethis\nsharethis.com\nstumbleupon.com\nthefancy.com\ntwitter.com\ntumblr.com\ntwimg.com\nwhatsapp.com\nwistia.com\nyandex.ru\nyimg.com\nyoutube.com\nytimg.com\naddtoany.com";
            // Path entries are fragments such as file names, "/track/" or "analytics". This list
            // ends with a trailing newline, which leaves an empty final entry if the text is split
            // on newlines.
            ExcludedPaths =
                "track.js\nwatch.js\nanalytics.js\nywa.js\npiwik.js\npiwik.php\ntracker.js\nimpression\n/track/\n/record/\n/event/\nanalytics\nintent/tweet\nads/user\n";
        }
    }
}
