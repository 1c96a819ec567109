/*
 * Request body for testing one scraper item: the settings themselves plus the page to fetch, the
 * audit's start URL, the crawler type and the render timeout.
 */
using Dalrotix.Common.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.WebsiteAuditor.Contracts.Scraper;

namespace Dalrotix.Core.Scraper.Models.Requests
{
    class ContentScraperTestRequest : ContentScraperSettings
    {
        public string AuditStartUrl { get; set; }
        public string TestUrl { get; set; }
        public CrawlerType CrawlerType { get; set; }
        public int RenderTimeout { get; set; }
    }
}
