/*
 * Exposes the URL list extractor service over HTTP. A POST queues a file of URLs for counting and
 * returns its id, and a GET polls for the result by that id.
 */
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.WebsiteAuditor.UrlList.Models;

namespace Dalrotix.Core.WebsiteAuditor.UrlList.Modules
{
    internal class UrlExtractorModule : BaseModule
    {
        private readonly UrlListExtractorService _urlListExtractorService;

        public UrlExtractorModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger)
            : base(mainDatabaseSession, logger, "UrlExtractor")
        {
             // The service comes from the application. If it is null, both handlers answer with a
             // JSON null instead of failing.
             _urlListExtractorService = application.UrlListExtractorService;

            this.Post["/Add"] = Add;
            this.Get["/CheckProgress"] = CheckProgress;
        }
        
        private Response Add(dynamic o)
        {
            var requestModel = this.Bind<AddUrlListExtractorRequest>();

            var id = _urlListExtractorService?.AddUrlList(requestModel.StartUrl, requestModel.FilePath);

            return this.Response.AsJson(id);
        }

        private Response CheckProgress(dynamic o)
        {
            var requestModel = this.Bind<UrlExtractorRequest>();
            // Despite the variable name, the result is a UrlSourceFile, not an id. The service
            // hands back a finished entry once and then drops it.
            var id = _urlListExtractorService?.CheckProgress(requestModel.Id);

            return this.Response.AsJson(id);
        }
    }
}
