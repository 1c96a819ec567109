/*
 * One extracted value and the Position of the settings item that produced it.
 */
namespace Dalrotix.Core.Scraper
{
    public class ContentScraperResult
    {
        public int Position { get; set; }
        public string Result { get; set; }
    }
}
