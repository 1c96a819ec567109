/*
 * Registers two GET handlers, passing "Internet" to the base module. One returns the ping-based
 * online check as a bare JSON boolean. The other builds a web request configuration from the
 * application settings and asks for the HTTP status of a fixed address. It then replies with a
 * JSON object holding a success flag and any captured errors.
 */
using Nancy.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Networking;
using Dalrotix.Core.Utilities;

namespace Dalrotix.Core.Networking.Modules
{
    internal class InternetModule : BaseModule
    {
        public InternetModule(MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "Internet")
        {
            Get["IsOnline"] = IsOnline;
            Get["CheckProxy"] = CheckProxy;
        }

        private dynamic IsOnline(dynamic o)
        {
            var isOnline = InternetConnection.IsOnline();
            return Response.AsJson(isOnline);
        }

        private dynamic CheckProxy(dynamic o)
        {
            var config = Http.WebRequesterConfig.Create(Application.Settings);
            var result = Http.HttpRequester.GetHttpStatus(UriUtilities.Create("https://vendor.example"), config);

            // Only a 200 status counts as success; every other status sends back the result's
            // Exception and WebException values for the client to display.
            if (result.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return Response.AsJson(new
                {
                    success = true,
                    error = ""
                });
            }

            return Response.AsJson(new
            {
                success = false,
                error = result.Exception,
                webException = result.WebException
            });
        }
    }
}
