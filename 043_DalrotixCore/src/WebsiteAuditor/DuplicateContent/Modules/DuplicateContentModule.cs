/*
 * Serves the duplicate-content report as a Nancy module of GET routes, each answering with JSON.
 * Every handler follows the same order. It binds the request's query values into a request model,
 * then calls GetWebsiteAuditCrawlAndCreateDatabaseSession with the crawl id. Only after that does
 * it run one query on ProcessDatabaseSession, which has to come second because the session belongs
 * to that crawl. Per-URL handlers look up duplicates by URL id and hash. The aggregate handlers
 * take only the crawl id and summarise the whole crawl.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Nancy;
using Nancy.ModelBinding;
using static Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries.FetchDuplicateTitlesQuery;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Modules {
    internal class DuplicateContentModule : BaseModule {
        private readonly Application _application;

        /// <summary>
        /// A unique-user event is recorded each time this module is constructed, before any route
        /// runs.
        /// </summary>
        public DuplicateContentModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger)
            : base(mainDatabaseSession, logger, "WebsiteAuditorReportDuplicateContent") {
            _application = application;
            _application.AddUniqueUserEvent("Duplicate Content Report");
            // Each route maps a path to one handler below. The handler takes Nancy's dynamic route
            // parameters but ignores them, reading its input from the bound model instead.
            Get["/FetchDuplicateAggregateCount"] = FetchDuplicateAggregateCount;
            Get["/FetchDuplicateContentAggregateCountByDepth"] = FetchDuplicateContentAggregateCountByDepth;
            Get["/FetchDuplicateContentByPath"] = FetchDuplicateContentByPath;
            Get["/FetchDuplicateTitleByUrlId"] = FetchDuplicateTitleByUrlId;
            Get["/FetchDuplicateUrlsByUrlId"] = FetchDuplicateUrlsByUrlId;
            Get["/FetchDuplicateContentByUrlId"] = FetchDuplicateContentByUrlId;
            Get["/FetchDuplicateHeader1sByUrlId"] = FetchDuplicateHeader1sByUrlId;
            Get["/FetchDuplicateMetaDescriptionsByUrlId"] = FetchDuplicateMetaDescriptionsByUrlId;
            Get["/FetchDuplicateTitleAndMetaDescriptionsByUrlId"] = FetchDuplicateTitleAndMetaDescriptionsByUrlId;
            Get["/FetchNearDuplicateContentByUrlId"] = FetchNearDuplicateContentByUrlId;
        }

        private Response FetchDuplicateTitleByUrlId(dynamic o) {
            var model = this.Bind<DuplicateUrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            // The arguments 1 and 100 are fixed rather than read from the request, so callers
            // cannot change them. The same holds for every per-URL query in this module.
            var result = ProcessDatabaseSession.Query(new FetchDuplicatesUrlIdQuery(model.Id, model.Hash, 1, 100));
            return Response.AsJson(result);
        }

        private Response FetchDuplicateUrlsByUrlId(dynamic o) {
            var model = this.Bind<DuplicateUrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            return Response.AsJson(ProcessDatabaseSession
                .Query(new FetchDuplicateUrlsByUrlIdQuery(model.Id, model.Hash, 1, 100)));
        }

        private Response FetchDuplicateContentByUrlId(dynamic o) {
            var model = this.Bind<DuplicateUrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            return Response.AsJson(ProcessDatabaseSession
                .Query(new FetchDuplicateContentByUrlIdQuery(model.Id, model.Hash, 1, 100)));
        }

        private Response FetchNearDuplicateContentByUrlId(dynamic o) {
            // Near-duplicates are looked up by URL id alone, so this binds UrlRequest, which
            // carries no hash.
            var model = this.Bind<UrlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            return Response.AsJson(ProcessDatabaseSession
                .Query(new FetchNearDuplicateContentByUrlIdQuery(model.Id, 1, 100)));
        }

        private Response FetchDuplicateHeader1sByUrlId(dynamic o) {
            var model = this.Bind<DuplicateUrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            return Response.AsJson(ProcessDatabaseSession
                .Query(new FetchDuplicateHeader1sByUrlIdQuery(model.Id, model.Hash, 1, 100)));
        }

        private Response FetchDuplicateMetaDescriptionsByUrlId(dynamic o) {
            var model = this.Bind<DuplicateUrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            var result = ProcessDatabaseSession
                .Query(new FetchDuplicateMetaDescriptionsByUrlIdQuery(model.Id, model.Hash, 1, 100));
            return Response.AsJson(result);
        }

        private Response FetchDuplicateTitleAndMetaDescriptionsByUrlId(dynamic o) {
            var model = this.Bind<DuplicateUrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            // Unlike the other handlers, this passes two hashes from the request, Hash and
            // SecondHash, so the query matches on both values.
            return Response.AsJson(ProcessDatabaseSession
                .Query(new FetchDuplicateTitleAndMetaDescriptionsByUrlIdQuery(model.Id, model.Hash,
                    model.SecondHash, 1, 100)));
        }

        /// <summary>
        /// The three handlers from here down take no arguments beyond the crawl id. Their queries
        /// run over the entire crawl database opened for that id.
        /// </summary>
        private Response FetchDuplicateAggregateCount(dynamic o) {
            var model = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            var result = ProcessDatabaseSession.Query(new FetchDuplicateAggregateCountQuery());
            return Response.AsJson(result);
        }

        private Response FetchDuplicateContentAggregateCountByDepth(dynamic o) {
            var model = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            var result = ProcessDatabaseSession.Query(new FetchDuplicateContentAggregateCountByDepthQuery());
            return Response.AsJson(result);
        }

        private Response FetchDuplicateContentByPath(dynamic o) {
            var model = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            var result = ProcessDatabaseSession.Query(new FetchDuplicateContentByPathQuery());
            return Response.AsJson(result);
        }
    }
}
