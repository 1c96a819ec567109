/*
 * Serves HTML template data for one website audit crawl through Nancy routes. Each handler binds
 * its request from the incoming query or body, then looks up the crawl named by
 * WebsiteAuditCrawlId. Only after that does it run a query or command against
 * ProcessDatabaseSession, so in every handler the crawl lookup comes first. Results go back as
 * JSON.
 */
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Core.Data;
using Dalrotix.Core.HtmlTemplates.Commands;
using Dalrotix.Core.HtmlTemplates.Models;
using Dalrotix.Core.HtmlTemplates.Queries;
using Dalrotix.Core.Licensing;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;

namespace Dalrotix.Core.HtmlTemplates.Modules
{
    internal class HtmlTemplatesModule : BaseModule
    {
        private readonly Application _application;
        private readonly ILicenseClient _licenseClient;

        public HtmlTemplatesModule(
            Application application,
            MainDatabaseSession mainDatabaseSession,
            ILogger logger,
            ILicenseClient licenseClient
        )
            : base(mainDatabaseSession, logger, "HtmlTemplates")
        {
            _application = application;
            _licenseClient = licenseClient;

            // Two GET routes read templates and one POST route renames a template, and each route
            // maps to the handler method of the same name.
            Get["/GetHtmlTemplate"] = GetHtmlTemplate;
            Get["/FetchTemplates"] = FetchTemplates;
            Post["/UpdateTemplateName"] = UpdateTemplateName;
        }

        public object FetchTemplates(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // The list that FetchHtmlTemplatesQuery yields for the crawl is returned unfiltered,
            // serialized as JSON.
            var templatesForCrawl = ProcessDatabaseSession.Query(new FetchHtmlTemplatesQuery());

            return Response.AsJson(templatesForCrawl);
        }

        public object GetHtmlTemplate(dynamic o)
        {
            var request = this.Bind<HtmlTemplateRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // TemplateNumber from the bound request selects which template the query returns.
            var htmlTemplates = ProcessDatabaseSession.Query(new GetHtmlTemplateQuery(request.TemplateNumber));

            return Response.AsJson(htmlTemplates);
        }

        public object UpdateTemplateName(dynamic o)
        {
            var request = this.Bind<UpdateNameRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            ProcessDatabaseSession.Execute(new UpdateHtmlTemplateNameCommand(request.Id, request.Name));

            // Replies true once Execute returns, and an exception from the command is not caught
            // here.
            return Response.AsJson(true);
        }
    }
}
