/*
 * Defines a crawl-state type that holds no data; its constructor sets nothing.
 */
namespace Dalrotix.Core.Crawler
{
    class CrawlState
    {
        public CrawlState()
        {

        }
    }
}
