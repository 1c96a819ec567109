/*
 * JSON reply of a scraper test: an error flag and message, or the single extracted result.
 */
using Dalrotix.Core.Scraper;

namespace Dalrotix.Core.Scraper.Models.Response
{
    class ContentScraperTestResponse
    {
        public bool HasError { get; set; }
        public string ErrorMessage { get; set; }
        public ContentScraperResult ContentScraperResult { get; set; }
    }
}
