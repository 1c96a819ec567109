/*
 * Exposes XmlSitemapExtractorService over HTTP. The POST routes start an extraction, either from a
 * start URL plus a file path or from a single URL, and return the service's id as JSON. The two
 * GET routes look up progress for an id. Each call uses the null-conditional operator, so if the
 * service taken from Application is null, every route answers 200 with a JSON null instead of
 * throwing.
 */
using Nancy.ModelBinding;
using Dalrotix.Common.Configuration;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.ProjectSettings.Sitemaps.Models;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Models;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Modules
{
    internal class XmlSitemapExtractorModule : BaseModule
    {
        private readonly XmlSitemapExtractorService _xmlSitemapExtractorService;

        public XmlSitemapExtractorModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger) : base(
            mainDatabaseSession, logger, nameof(XmlSitemapExtractor))
        {
            // The service is read once, at construction, and reused by every handler.
            _xmlSitemapExtractorService = application.XmlSitemapExtractorService;

            Post["/Add"] = o => Add(o);
            Post["/AddUrl"] = o => AddUrl(o);
            Get["/CheckProgress"] = o => CheckProgress(o);
            Get["/CheckUrlProgress"] = o => CheckUrlProgress(o);
        }

        global::Nancy.Response Add(dynamic o)
        {
            var request = this.Bind<AddXmlSitemapExtractorRequest>();
            // The id is null when the service is absent, but the status is still forced to OK.
            var id = _xmlSitemapExtractorService?.AddXmlSitemap(request.StartUrl,request.FilePath); //Process request.
            return Response.AsJson(id, global::Nancy.HttpStatusCode.OK);
        }
        
        global::Nancy.Response CheckProgress(dynamic o)
        {
            var request = this.Bind<XmlSitemapFileRequest>();
            // Returns whatever the service reports for the id, with 200 OK even when the result is
            // null.
            var xmlFile = _xmlSitemapExtractorService?.CheckProgress(request.Id);
            return Response.AsJson(xmlFile, global::Nancy.HttpStatusCode.OK);
        }
        
        global::Nancy.Response AddUrl(dynamic o)
        {
            var request = this.Bind<AddXmlSitemapUrlRequest>();
            // Same flow as Add, except the request carries only a URL.
            var id = _xmlSitemapExtractorService?.AddXmlSitemapUrl(request.Url); //Process request.
            return Response.AsJson(id, global::Nancy.HttpStatusCode.OK);
        }
        
        global::Nancy.Response CheckUrlProgress(dynamic o)
        {
            var request = this.Bind<XmlSitemapFileRequest>();
            // This calls the same CheckProgress as the CheckProgress route, so both progress
            // routes return identical results for a given id.
            var xmlFile = _xmlSitemapExtractorService?.CheckProgress(request.Id);
            return Response.AsJson(xmlFile, global::Nancy.HttpStatusCode.OK);
        }
    }
}
