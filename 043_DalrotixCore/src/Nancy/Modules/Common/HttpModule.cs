/*
 * Module under the "Http" prefix that passes session and logger to BaseModule and adds no routes.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;

namespace Dalrotix.Core.Nancy.Modules.Common
{
    class HttpModule : BaseModule
    {
        public HttpModule(MainDatabaseSession mainDatabaseSession, ILogger logger)
            :base(mainDatabaseSession, logger, "Http")
        {

        }
    }
}
