/*
 * Row of the Html table that GetUrlHtmlQuery reads through Dapper, with page markup stored
 * compressed.
 */
namespace Dalrotix.Core.WebsiteAuditor.Html
{
    internal class Html
    {
        public long Id { get; set; }

        public long UrlHash { get; set; }

        public string RenderedHtml { get; set; }

        public string ResponseHtml { get; set; }
    }
}
