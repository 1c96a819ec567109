/*
 * Report view models; CrawlReport adds a title to Report's application path.
 */
namespace Dalrotix.Core.Nancy.Models.Reports
{
    public class CrawlReport : Report
    {
        public string Title { get; set; }
    }

    public class Report
    {
        public string AppPath { get; set; }
    }
}
