/*
 * Serves GET /Dashboard/ by rendering Index.cshtml with an IndexModel, which holds only a fixed
 * message string.
 */
using System;
using Nancy;

namespace Dalrotix.Core.Nancy.Modules.Dashboard
{
    public class DashboardModule : NancyModule
    {
        public DashboardModule()
            : base("Dashboard")
        {
            Get["/"] = x =>
            {
                var dirname = Request.Query["dirname"];
                var model = new IndexModel { Message = "Lol" };
                return View["Index.cshtml", model];
            };
        }
    }

    class IndexModel
    {
        public string Message { get; set; }
    }
}
