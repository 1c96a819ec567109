/*
 * Report variant that adds a title to the inherited application path.
 */
namespace Dalrotix.Core.HttpServer.Models.Reports;

public class CrawlReport : Report
{
    public string Title { get; set; }
}
