/*
 * Row shape for the grouped query: one status and its URL count.
 */
namespace Dalrotix.Core.Crawler.Queries
{
    public class CrawlStatusCount
    {
        public CrawlStatus CrawlStatus { get; set; }
        public int Urls { get; set; }
    }
}
