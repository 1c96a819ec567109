/*
 * Serves two POST endpoints that build force-directed graph data for one website audit crawl and
 * return it as JSON. Each handler records a usage event, binds ForceDirectedSettings and opens the
 * crawl's database session from its WebsiteAuditCrawlId. It then passes the crawl, the settings
 * and ProcessDatabaseSession to ForceDirectedGraphGenerator. The directory graph first runs
 * StandardizeDepthCommand on that session, then generates its data.
 */
using System.Threading;
using Nancy.ModelBinding;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Transients;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Commands;
using Dalrotix.Core.WebsiteAuditor.Visualisations.ForceDirected;

namespace Dalrotix.Core.WebsiteAuditor.Visualisations.Modules
{
    internal class ForceDirectedGraphCrawlModule : BaseModule
    {
        private Application _application;

        public ForceDirectedGraphCrawlModule(Application application, MainDatabaseSession mainDatabaseSession
            , ILogger logger)
            : base(mainDatabaseSession, logger, "ForceDirectedGraphCrawl")
        {
            _application = application;

            Post["/BuildCrawl"] = BuildCrawl;
            Post["/BuildDirectory"] = BuildDirectory;
        }

        private Response BuildCrawl(dynamic o)
        {
            // Unlike the redirects report module, this module records its usage event on every
            // request, not once at construction.
            _application.AddUniqueUserEvent("View Crawl Graph");
            var request = this.Bind<ForceDirectedSettings>();

            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var model = ForceDirectedGraphGenerator.GenerateCrawlData(crawl, request, ProcessDatabaseSession);

            return Response.AsJson(model);
        }

        private Response BuildDirectory(dynamic o)
        {
            _application.AddUniqueUserEvent("View Directory Graph");
            var request = this.Bind<ForceDirectedSettings>();

            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // Depth standardisation must finish before the directory data is generated. It runs
            // with no cancellation and with a progress callback that ignores what it receives.
            ProcessDatabaseSession.ExecuteCommand(new StandardizeDepthCommand(crawl, Message, CancellationToken.None));

            var model = ForceDirectedGraphGenerator.GenerateDirecotryData(crawl, request, ProcessDatabaseSession);

            return Response.AsJson(model);
        }

        /// <summary>
        /// This matches the callback signature StandardizeDepthCommand takes, and it discards every
        /// progress report.
        /// </summary>
        private void Message(string s, int i, int arg3, int arg4)
        {
        }
    }
}
