/*
 * Serves link reports for one website audit crawl as JSON over HTTP GET. Each handler binds
 * request values to a request model and calls GetWebsiteAuditCrawlAndCreateDatabaseSession with
 * the crawl id. It then runs a single query object through ProcessDatabaseSession and serialises
 * the result. Page-scoped routes bind UrlHashRequest and pass the returned crawl and a URL hash
 * into Fetch queries. Crawl-wide routes bind WebsiteAuditCrawlRequest and mostly build queries
 * with no arguments. Three handlers also record a usage event on the application before querying.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Links.Query;
using BaseModule = Dalrotix.Core.Nancy.BaseModule;
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;

namespace Dalrotix.Core.WebsiteAuditor.Links.Modules
{
    internal class ReportLinksModule : BaseModule
    {
        /// <summary>
        /// Set once in the constructor and read only by the three handlers that record usage
        /// events.
        /// </summary>
        private Application _application;

        public ReportLinksModule(Application application,
            MainDatabaseSession mainDatabaseSession, ILogger logger)
            : base(mainDatabaseSession, logger, "WebsiteAuditorReportLinks")
        {
            _application = application;

            // Every route is registered here. The string is the path, and the method group is the
            // handler Nancy invokes. The dynamic route parameter each handler receives is never
            // read, because all inputs come from model binding.
            Get["/IncomingLinks"] = IncomingLinks;
            Get["/OutgoingLinks"] = OutgoingLinks;

            Get["/OutgoingExternalLinks"] = OutgoingExternalLinks;
            Get["/OutgoingInternalLinks"] = OutgoingInternalLinks;

            Get["/IncomingAnchorText"] = IncomingAnchorText;
            Get["/OutgoingAnchorText"] = OutgoingAnchorText;

            Get["/InternalAnchorText"] = InternalAnchorText;
            Get["/ExternalAnchorText"] = ExternalAnchorText;

            Get["/InternalFollowNofollowAggregate"] = InternalFollowNofollowAggregate;
            Get["/ExternalFollowNofollowAggregate"] = ExternalFollowNofollowAggregate;

            Get["/InternalInlinkUrlAggregate"] = InternalInlinkUrlAggregate;

            Get["/InternalLinkAverages"] = InternalLinkAverages;
            Get["/InternalLinkAverages2"] = InternalLinkAverages2;

            Get["/GroupedIncomingLinkingUrlsAggregate"] = GroupedIncomingLinkingUrlsAggregate;
            Get["/GroupedIncomingLinksAggregate"] = GroupedIncomingLinksAggregate;

            Get["/InternalFollowIncomingLinkPercentile"] = InternalFollowIncomingLinkPercentile;
            Get["/InternalFollowIncomingLinkUrlPercentile"] = InternalFollowIncomingLinkUrlPercentile;

            Get["/TopInternalLinkedPages"] = TopInternalLinkedPages;

            Get["/ExternalDomains"] = ExternalDomains;
            Get["/Subdomains"] = Subdomains;

            // The path keeps the Query suffix, but the handler runs
            // InternalFollowedLinksByContentTypeAggregateQuery. Renaming either side means keeping
            // this mapping in step by hand.
            Get["/FetchContentTypeAggregateQuery"] = FetchContentTypeAggregateQuery;

            Get["/InternalLinksByUrlTypeAggregate"] = InternalLinksByUrlTypeAggregate;

            Get["/LinkEquityScoreAggregate"] = LinkEquityScoreAggregate;
        }

        private Response ExternalDomains(dynamic o)
        {
            // Only ExternalDomains, Subdomains and TopInternalLinkedPages record a usage event.
            // Because it is recorded before binding and the crawl lookup, the event is logged even
            // if a later step throws.
            _application.AddUniqueUserEvent("External URLs Report");
            
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            // Every handler makes this call before touching ProcessDatabaseSession. The crawl it
            // returns is ignored here because ExternalDomainsQuery takes only the id.
            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // The trailing arguments are fixed at 0 and 25 rather than read from the request. The
            // PageSize and PageIndex fields of WebsiteAuditCrawlRequest therefore have no effect
            // on this route.
            var output = ProcessDatabaseSession.Query(
                new ExternalDomainsQuery(request.WebsiteAuditCrawlId, 0, 25));

            return Response.AsJson(output);
        }

        private Response Subdomains(dynamic o)
        {
            _application.AddUniqueUserEvent("Subdomain URLs Report");
            
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // Uses the same fixed 0 and 25 arguments as ExternalDomains, so request paging is
            // ignored here too.
            var output = ProcessDatabaseSession.Query(new SubdomainsQuery(request.WebsiteAuditCrawlId, 0, 25));

            return Response.AsJson(output);
        }

        private Response TopInternalLinkedPages(dynamic o)
        {
            _application.AddUniqueUserEvent("Links Report");

            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // TopInternalLinkedPagesQuery takes no arguments, so the crawl id is used only by the
            // preceding session call.
            var output = ProcessDatabaseSession
                .Query(new TopInternalLinkedPagesQuery());

            return Response.AsJson(output);
        }

        /// <summary>
        /// This handler and the crawl-wide aggregates after it bind only to obtain the crawl id.
        /// Their queries receive no other request input.
        /// </summary>
        private Response InternalFollowIncomingLinkPercentile(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var output = ProcessDatabaseSession.Query(new InternalFollowIncomingLinkPercentileQuery());

            return Response.AsJson(output);
        }

        private Response InternalFollowIncomingLinkUrlPercentile(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var output = ProcessDatabaseSession.Query(new InternalFollowIncomingLinkUrlPercentileQuery());

            return Response.AsJson(output);
        }

        private Response GroupedIncomingLinkingUrlsAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var output = ProcessDatabaseSession.Query(new GroupedIncomingLinkingUrlsAggregateQuery());

            return Response.AsJson(output);
        }

        private Response GroupedIncomingLinksAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var output = ProcessDatabaseSession.Query(new GroupedIncomingLinksAggregateQuery());

            return Response.AsJson(output);
        }

        /// <summary>
        /// InternalLinkAverages and InternalLinkAverages2 are separate routes backed by different
        /// query classes, so a change to one does not affect the other.
        /// </summary>
        private Response InternalLinkAverages(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var output = ProcessDatabaseSession.Query(new InternalLinkAveragesQuery());

            return Response.AsJson(output);
        }

        private Response InternalLinksByUrlTypeAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var output = ProcessDatabaseSession.Query(new InternalLinksByUrlTypeAggregateQuery());

            return Response.AsJson(output);
        }

        private Response LinkEquityScoreAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var output = ProcessDatabaseSession.Query(new LinkEquityScoreAggregateQuery());

            return Response.AsJson(output);
        }

        /// <summary>
        /// The parameterless constructor leaves template number and segment id at 0. The query then
        /// adds neither filter and returns per-depth statistics over every qualifying URL in the
        /// crawl.
        /// </summary>
        private Response InternalLinkAverages2(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var output = ProcessDatabaseSession.Query(new InternalLinkAverages2Query());

            return Response.AsJson(output);
        }

        private Response InternalInlinkUrlAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            var output = ProcessDatabaseSession.Query(new InternalInlinkUrlAggregateQuery());
            return Response.AsJson(output);
        }

        private Response InternalFollowNofollowAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var output = ProcessDatabaseSession.Query(new InternalFollowNofollowAggregateQuery());

            return Response.AsJson(output);
        }

        private Response ExternalFollowNofollowAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var output = ProcessDatabaseSession.Query(new ExternalFollowNofollowAggregateQuery());

            return Response.AsJson(output);
        }

        /// <summary>
        /// Page-scoped handlers bind UrlHashRequest, which carries the crawl id and the hash of the
        /// page whose links are listed. Here the crawl object returned by the session call is
        /// passed into the query rather than discarded.
        /// </summary>
        private Response IncomingLinks(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            // The trailing 1 and 100 are fixed, so this route ignores any paging values the caller
            // sends.
            var result = ProcessDatabaseSession.Query(
                new FetchIncomingLinksQuery(crawl, request.UrlHash, 1, 100));
            return Response.AsJson(result);
        }

        private Response OutgoingInternalLinks(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            // The third argument is the only difference between the three outgoing routes: false
            // here, true for OutgoingExternalLinks and null for OutgoingLinks.
            var result = ProcessDatabaseSession.Query(
                new FetchOutgoingLinksQuery(crawl, request.UrlHash, false, 1, 100));
            return Response.AsJson(result);
        }

        private Response OutgoingExternalLinks(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            var result = ProcessDatabaseSession.Query(
                new FetchOutgoingLinksQuery(crawl, request.UrlHash, true, 1, 100));
            return Response.AsJson(result);
        }

        private Response OutgoingLinks(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            var result = ProcessDatabaseSession.Query(
                new FetchOutgoingLinksQuery(crawl, request.UrlHash, null, 1, 100));
            return Response.AsJson(result);
        }

        private Response IncomingAnchorText(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            // The single-page anchor-text queries take no paging arguments, so their results are
            // not limited by the request.
            var result = ProcessDatabaseSession.Query(
                new FetchIncomingAnchorTextQuery(crawl, request.UrlHash));
            return Response.AsJson(result);
        }

        private Response OutgoingAnchorText(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            var result = ProcessDatabaseSession.Query(
                new FetchOutgoingAnchorTextQuery(crawl, request.UrlHash));
            return Response.AsJson(result);
        }

        private Response InternalAnchorText(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            // Unlike the other routes, paging here comes from the request. PageSize is passed
            // before PageIndex, following the constructor's positional order.
            var result = ProcessDatabaseSession.Query(
                new FetchInternalAnchorTextQuery(crawl, request.PageSize, request.PageIndex));
            return Response.AsJson(result);
        }

        private Response ExternalAnchorText(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            var result = ProcessDatabaseSession.Query(
                new FetchExternalAnchorTextQuery(crawl, request.PageSize, request.PageIndex));
            return Response.AsJson(result);
        }

        private Response FetchContentTypeAggregateQuery(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // Like the other crawl-wide aggregates, this query takes no arguments, so only the
            // bound crawl id affects its output.
            var output = ProcessDatabaseSession
                .Query(new InternalFollowedLinksByContentTypeAggregateQuery());

            return Response.AsJson(output);
        }
    }
}
