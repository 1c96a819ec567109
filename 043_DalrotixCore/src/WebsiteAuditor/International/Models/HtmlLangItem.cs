/*
 * Summary row per host and HTML lang value, with its language, region and counts of URLs, valid
 * and invalid values.
 */
namespace Dalrotix.Core.WebsiteAuditor.International.Models
{
    public class HtmlLangItem
    {
        public string Host { get; set; }
        public string HtmlLanguage { get; set; }
        public string Language { get; set; }
        public string Region { get; set; }

        public int Urls { get; set; }
        public int Valid { get; set; }
        public int Invalid { get; set; }
    }
}
