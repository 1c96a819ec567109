/*
 * Nancy module under the base name WebsiteAuditorReportResourceExplorer; its constructor only
 * raises Nancy's process-wide JSON length limit.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    internal class ResourceExplorerModule : BaseModule
    {
        public ResourceExplorerModule(MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "WebsiteAuditorReportResourceExplorer")
        {
            // sometimes get stack overflow if don't increase this
            global::Nancy.Json.JsonSettings.MaxJsonLength = int.MaxValue;
        }

    }
}
