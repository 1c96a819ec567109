/*
 * Nancy module under the base name KeywordExplorer that sends POST requests on Query to the Query
 * handler; its constructor raises Nancy's static, process-wide JSON length limit.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Nancy.Json;
using Nancy;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{

    internal class KeywordExplorerModule : BaseModule
    {
        public KeywordExplorerModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "KeywordExplorer")
        {
            // sometimes get stack overflow if don't increase this
            JsonSettings.MaxJsonLength = int.MaxValue;

            Post["Query"] = Query;
        }

        public Response Query(dynamic o)
        {
            
            // Nancy turns the returned string into a Response implicitly.
            return string.Empty;
        }

    }
}
