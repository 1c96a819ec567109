/*
 * Redirect details of one crawled URL, mapped by column name from the redirect queries: its
 * status, its target URL and target response, its incoming count and position, and the hashes
 * linking it to its target and its source.
 */
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Internal
{
    public class RedirectUrlResource
    {
        public string Url { get; set; }
        [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.LongToStringConverter))]
        public long UrlHash { get; set; }
        public int HttpStatus { get; set; }
        public string ParentUrl { get; set; }
        public UrlType UrlType { get; set; }
        public RedirectStatus RedirectStatus { get; set; }
        public string RedirectUrl { get; set; }
        /// <summary>
        /// Nullable, so a row without a recorded target status code maps to null rather than 0.
        /// </summary>
        public int? RedirectUrlStatusCode { get; set; }
        public string RedirectUrlStatusDescription { get; set; }
        public int IncomingRedirectCount { get; set; }
        public int RedirectPosition { get; set; }
        [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.LongToStringConverter))]
        public long RedirectUrlHash { get; set; }
        [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.LongToStringConverter))]
        public long RedirectFromUrlHash { get; set; }
    }
}
