/*
 * Holds the Nancy route handlers for imported audits and for default settings on new audits,
 * working against MainDatabaseSession, _application.Settings and the license client.
 * AuditIsOldVersion and CreateProjectFromImportedAudit both read a crawl id from the query string
 * and answer 400 when it is absent or zero. CreateProjectFromImportedAudit turns an imported crawl
 * and its parent audit into an ordinary finished project, then saves both records.
 * CreateEmptyWebsiteAudit builds a fresh audit from application defaults and the license type.
 * UpdateDefaultWebsiteAuditSettings applies the same user-agent and language defaults to an
 * existing audit, but only to fields that are still blank.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.IO;
using System.Net;
using AutoMapper;
using Nancy;
using Nancy.Responses;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSearchConsole;
using Dalrotix.License.Abstractions;
using Dalrotix.Core.Auditor.Events;
using Dalrotix.Core.Auditor.Overrides;
using Dalrotix.Core.Auditor.Servers;
using Dalrotix.Core.Auditor.Servers.Exceptions;
using Dalrotix.Core.Auditor.Settings;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google.Authentication;
using Dalrotix.Core.Licensing;
using Dalrotix.Core.Licensing.Models;
using Dalrotix.Core.Localization;
using Dalrotix.Core.Modules;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Reporting;
using Dalrotix.Core.Reporting.Builders.HintSummary;
using Dalrotix.Core.Source.Dictionaries;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Models.ComparisonHistory;
using Dalrotix.Core.WebsiteAuditor.Models.DataPoints;
using Dalrotix.Core.WebsiteAuditor.Modules.Models;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.Services;
using Dalrotix.Core.WebsiteAuditor.Settings;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    internal partial class WebsiteAuditorModule : BaseModule
    {
        private Response AuditIsOldVersion(dynamic o)
        {
            Application.AddUserEvent("Checking if can Re-Audit Failed URLs");

            // The query value is dynamic, so a missing parameter arrives as null and is caught by
            // the first test, while an explicit 0 is caught by the second.
            var crawlId = Request.Query["websiteAuditCrawlId"];

            if (crawlId == null || crawlId == 0)
            {
                return new Response {StatusCode = HttpStatusCode.BadRequest};
            }

            // The crawl record is loaded and its version check is returned as the single
            // isOldVersion property of the JSON body.
            var oldVersion = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(crawlId))
                .IsVersionLessThan3Dot4();

            return Response.AsJson(new { isOldVersion = oldVersion }, HttpStatusCode.OK);
        }

        private Response CreateProjectFromImportedAudit(dynamic o)
        {
            // Uses the same id validation as AuditIsOldVersion.
            var crawlId = Request.Query["websiteAuditCrawlId"];

            if (crawlId == null || crawlId == 0)
            {
                return new Response {StatusCode = HttpStatusCode.BadRequest};
            }

            // A missing or empty projectName falls back to the crawl URL as the project name.
            var name = (string) Request.Query["projectName"];
            // The crawl is loaded first because the parent audit is found through its
            // WebsiteAuditId.
            var websiteAuditCrawl = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(crawlId));
            var websiteAudit = MainDatabaseSession.Query(new GetWebsiteAuditQuery(websiteAuditCrawl.WebsiteAuditId));
            websiteAudit.Name = name.IsNullOrEmpty() ? websiteAuditCrawl.Url : name;
            websiteAudit.Imported = false;
            // Both Google settings objects are replaced with new empty instances, so no Google
            // configuration from the import is kept on the project.
            websiteAudit.Settings.GoogleAnalyticsSettings = new GoogleAnalyticsSettings();
            websiteAudit.Settings.GoogleSearchConsoleSettings = new GoogleSearchConsoleSettings();
            // The Latest fields describe the one imported crawl as a finished run: completion is
            // forced to 100, audited and queued counts come from the crawl's crawled and uncrawled
            // hint statistics, and the crawl count is set to 1.
            websiteAudit.LatestWebsiteAuditCrawlId = websiteAuditCrawl.Id;
            websiteAudit.LastCrawled = websiteAuditCrawl.Finished;
            websiteAudit.LatestCompletionPercentage = 100;
            websiteAudit.LatestNumberOfAuditedUrls = websiteAuditCrawl.HintStatistics.CrawledUrls;
            websiteAudit.LatestNumberOfQueuedUrls = websiteAuditCrawl.HintStatistics.UncrawledUrls;
            websiteAudit.LatestStatus = WebsiteAuditorStatus.Finished;
            websiteAudit.NumberOfCrawls = 1;
            // Save locations that cannot be used on this machine are dropped before the audit is
            // written.
            RemoveNonExistentPostAuditDirectorySettings(websiteAudit.Settings);
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCommand(websiteAudit));

            // The crawl keeps its own copy of the settings, so it gets the same reset and cleanup
            // and is saved separately after the audit.
            websiteAuditCrawl.Imported = false;
            websiteAuditCrawl.Settings.GoogleAnalyticsSettings = new GoogleAnalyticsSettings();
            websiteAuditCrawl.Settings.GoogleSearchConsoleSettings = new GoogleSearchConsoleSettings();
            RemoveNonExistentPostAuditDirectorySettings(websiteAuditCrawl.Settings);
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));

            return new Response {StatusCode = HttpStatusCode.OK};
        }

        /// <summary>
        /// Each enabled post-audit save option is checked on its own: if EnsureDirectoryExists
        /// throws for any reason, that option is switched off and its location cleared, while the
        /// other option is left as it was. For example, an export folder that cannot be created
        /// leaves SaveExportsPostAudit false with a null location.
        /// </summary>
        private static void RemoveNonExistentPostAuditDirectorySettings(WebsiteAuditCrawlSettings settings)
        {
            if (settings.SaveExportsPostAudit)
            {
                try
                {
                    settings.SelectedPostAuditSaveExportLocation.EnsureDirectoryExists();
                }
                catch
                {
                    settings.SelectedPostAuditSaveExportLocation = null;
                    settings.SaveExportsPostAudit = false;
                }
            }

            if (settings.SaveAuditProjectPostAudit)
            {
                try
                {
                    settings.SelectedPostAuditSaveProjectLocation.EnsureDirectoryExists();
                }
                catch
                {
                    settings.SelectedPostAuditSaveProjectLocation = null;
                    settings.SaveAuditProjectPostAudit = false;
                }
            }
        }

        private Response GetEmptyWebsiteAudit(dynamic o)
        {
            var websiteAudit = CreateEmptyWebsiteAudit();
            // DataDirectoryPath is filled in only when the configured audit data directory is
            // missing, and the flag tells the caller which case applies.
            websiteAudit.DataDirectoryPathExists = Directory.Exists(_application.Settings.AuditDataDirectory);
            if (!websiteAudit.DataDirectoryPathExists)
            {
                websiteAudit.DataDirectoryPath = _application.Settings.AuditDataDirectory;
            }

            return Response.AsJson(websiteAudit);
        }

        private WebsiteAudit CreateEmptyWebsiteAudit()
        {
            // Application defaults replace the WebsiteAudit defaults only when they are non-empty.
            var websiteAudit = new WebsiteAudit();
            var settings = _application.Settings;
            if (settings.DefaultUserAgent.IsNotNullOrEmpty())
            {
                websiteAudit.Settings.UserAgentString = settings.DefaultUserAgent;
            }

            if (settings.CustomUserAgent.IsNotNullOrEmpty())
            {
                websiteAudit.Settings.CustomUserAgent = settings.CustomUserAgent;
            }

            if (settings.CustomBotUserAgent.IsNotNullOrEmpty())
            {
                websiteAudit.Settings.CustomBotUserAgent = settings.CustomBotUserAgent;
            }

            if (settings.DefaultAcceptLanguage.IsNotNullOrEmpty())
            {
                websiteAudit.Settings.AcceptLanguage = settings.DefaultAcceptLanguage;
            }

            websiteAudit.Settings.LimitUrlsPerSecond = true;
            // The thread count starts at the processor count and may be changed below, depending
            // on the license.
            websiteAudit.Settings.MaximumNumberThreads = Environment.ProcessorCount;
            websiteAudit.Settings.IgnoredHints = settings.IgnoredHints;

            var subscriptionLicense = _licenseClient.GetSubscriptionLicense();
            // Lite licenses get SetLiteDefaults, which runs after the thread setting above,
            // followed by fixed Google Analytics and Search Console URL limits of 10000.
            if (subscriptionLicense.Type == LicenseType.Lite)
            {
                websiteAudit.Settings.SetLiteDefaults();
                websiteAudit.Settings.GoogleAnalyticsUrlLimit = 10000;
                websiteAudit.Settings.GoogleSearchConsoleUrlLimit = 10000;
            }
            else
            {
                // Other licenses cap threads at 5 and set the URL rate to the same value. On 8
                // cores this gives 5 threads and 5 URLs per second. On 4 cores it leaves 4 threads
                // and does not touch MaximumNumberUrlsPerSecond.
                if (websiteAudit.Settings.MaximumNumberThreads > 5 || websiteAudit.Settings.MaximumNumberThreads == 0)
                {
                    websiteAudit.Settings.MaximumNumberThreads = 5;
                    websiteAudit.Settings.MaximumNumberUrlsPerSecond =
                        websiteAudit.Settings.MaximumNumberThreads;
                }
            }

            websiteAudit.Settings.ExportAllReports = settings.ExportAllWebsiteAuditReports;
            return websiteAudit;
        }

        /// <summary>
        /// Unlike CreateEmptyWebsiteAudit, this overwrites nothing: a default is copied only when
        /// the audit's own field is empty and the default is not. An audit with its own user agent
        /// keeps it, while a blank accept-language picks up DefaultAcceptLanguage.
        /// </summary>
        private void UpdateDefaultWebsiteAuditSettings(WebsiteAudit websiteAudit)
        {
            var settings = _application.Settings;
            if (websiteAudit.Settings.UserAgentString.IsNullOrEmpty() && settings.DefaultUserAgent.IsNotNullOrEmpty())
            {
                websiteAudit.Settings.UserAgentString = settings.DefaultUserAgent;
            }

            if (websiteAudit.Settings.CustomUserAgent.IsNullOrEmpty() &&
                settings.CustomUserAgent.IsNotNullOrEmpty())
            {
                websiteAudit.Settings.CustomUserAgent = settings.CustomUserAgent;
            }

            if (websiteAudit.Settings.CustomBotUserAgent.IsNullOrEmpty() &&
                settings.CustomBotUserAgent.IsNotNullOrEmpty())
            {
                websiteAudit.Settings.CustomBotUserAgent = settings.CustomBotUserAgent;
            }

            if (websiteAudit.Settings.AcceptLanguage.IsNullOrEmpty() &&
                settings.DefaultAcceptLanguage.IsNotNullOrEmpty())
            {
                websiteAudit.Settings.AcceptLanguage = settings.DefaultAcceptLanguage;
            }
        }
    }
}
