/*
 * Base class for Nancy modules that share a main database session, a logger and a process-wide
 * cache of website audit crawls keyed by id. Derived modules call
 * GetWebsiteAuditCrawlAndCreateDatabaseSession to get a crawl, from the cache or else from the
 * main database. As a side effect, that call points ProcessDatabaseSession at the crawl's own
 * database. UpdateWebsiteAuditCrawlCache replaces only entries that are already cached. The static
 * constructor lifts Nancy's JSON length limit once for all modules.
 */
using System.Collections.Concurrent;
using System.IO;
using ceTe.DynamicPDF;
using ceTe.DynamicPDF.Merger;
using ceTe.DynamicPDF.Specialized;
using Dapper;
using global::Nancy;
using global::Nancy.Json;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.Core.Api;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Data;
using Dalrotix.Core.Diagnostics;
using Dalrotix.Core.Email;
using Dalrotix.Core.Google;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Queue;
using Dalrotix.Core.Reports;
using Dalrotix.Core.ScheduledAudits;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.Visualisations;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Queries;

namespace Dalrotix.Core.Nancy
{
    internal abstract class BaseModule : NancyModule
    {
        /// <summary>
        /// Static, so it is shared by every module instance and request; entries are added on first
        /// lookup and nothing here removes them.
        /// </summary>
        private static readonly ConcurrentDictionary<long, WebsiteAuditCrawl> WebsiteAuditCrawls 
            = new ConcurrentDictionary<long, WebsiteAuditCrawl>();

        public ILogger Logger { get; }

        public SubscriptionLicense License { get; set; }

        public MainDatabaseSession MainDatabaseSession { get; }

        /// <summary>
        /// Null until SetProcessDatabaseSession runs, normally through a crawl lookup.
        /// </summary>
        public ProcessDatabaseSession ProcessDatabaseSession { get; internal set; }

        public Application Application => Application.Instance;

        public Settings Settings => Application.Instance.Settings;

        static BaseModule()
        {
            // Runs once for the type, before any module is built, raising the JavaScriptSerializer
            // length cap to int.MaxValue so large JSON payloads are accepted.
            JsonSettings.MaxJsonLength = int.MaxValue;
        }

        protected BaseModule(MainDatabaseSession mainDatabaseSession, 
            ILogger logger,
            string modulePath) : base(modulePath)
        {
            MainDatabaseSession = mainDatabaseSession;
            Logger = logger;
        }
        
        protected void SetProcessDatabaseSession(IDatabasePath databasePath)
        {
            // Always passes the MyLocalCrawl tool type, whatever path is supplied.
            ProcessDatabaseSession = 
                ProcessDatabaseSession.CreateOrGet(databasePath, WebsiteAuditor.ToolType.MyLocalCrawl);
        }

        protected string GetExportFilePath()
        {
            // Every call returns the same path, Temp\Export.xlsx under the program directory,
            // creating the Temp folder on first use.
            var dir = Path.Combine(Application.Instance.ProgramDirectory, "Temp");

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            string filepath = Path.Combine(dir, "Export.xlsx");

            return filepath;
        }

        protected WebsiteAuditCrawl GetWebsiteAuditCrawlAndCreateDatabaseSession(long websiteAuditCrawlId)
        {
            // A crawl that is not found is not cached, so an unknown id queries the database on
            // every call and returns null.
            if (!WebsiteAuditCrawls.ContainsKey(websiteAuditCrawlId))
            {
                var query = new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId);
                
                var websiteAuditCrawl = MainDatabaseSession.Query(query);
                if (websiteAuditCrawl == null)
                {
                    return null;
                }
                
                // If another request cached the same id first, TryAdd leaves that entry in place,
                // but this call still returns and uses the crawl it just loaded.
                WebsiteAuditCrawls.TryAdd(websiteAuditCrawlId, websiteAuditCrawl);

                // The crawl itself is passed as the IDatabasePath, so its database becomes the
                // process session for this module.
                SetProcessDatabaseSession(websiteAuditCrawl);

                return websiteAuditCrawl;
            }

            var auditCrawl = WebsiteAuditCrawls[websiteAuditCrawlId];

            SetProcessDatabaseSession(auditCrawl);
            
            return auditCrawl;
        }

        public static void UpdateWebsiteAuditCrawlCache(WebsiteAuditCrawl websiteAuditCrawl)
        {
            // Crawls that are not cached yet are ignored here; a later lookup loads them fresh
            // from the database.
            if (!WebsiteAuditCrawls.ContainsKey(websiteAuditCrawl.Id))
            {
                return;
            }
            WebsiteAuditCrawls[websiteAuditCrawl.Id] = websiteAuditCrawl;
        }
    }
}
