/*
 * One URL's row in a comparison between two audits. It carries the URL's identity, its HTTP and
 * crawl attributes and an overall compare status. A set of nullable flags marks which measured
 * aspects changed. Each flag is null until set, which keeps "not compared" distinct from an
 * explicit false.
 */
using System.Text.Json.Serialization;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Json.Convertors;
using UriSource = Dalrotix.Core.Uris.UriSource;

namespace Dalrotix.Core.WebsiteAuditor.Compare
{
    public class UrlResourceCompareResult
    {
        /// <summary>
        /// Id is the row's own key. UrlHash, below, identifies the URL itself.
        /// </summary>
        public long Id { get; set; }  
        
        /// <summary>
        /// Uses a custom converter instead of a plain JSON number, so a 64-bit hash above 2^53
        /// keeps its exact value for readers that parse numbers as doubles.
        /// </summary>
        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }
        
        public string Url { get; set; }
        public long WebsiteAuditCrawlId { get; set; }
        public int HttpStatus { get; set; }    
        public UrlType UrlType { get; set; }
        public CrawlStatus CrawlStatus { get; set; }
        /// <summary>
        /// The using alias above pins UriSource to Dalrotix.Core.Uris, so this property uses that
        /// enum.
        /// </summary>
        public UriSource UrlSource { get; set; }
        public CrawlSource CrawlSource { get; set; }
        public ContentType ContentType { get; set; }
        public IndexableStatus IndexableStatus { get; set; }
        public UrlResourceCompareStatus Status { get; set; }
        
        /// <summary>
        /// Every change flag is nullable and starts null. Code that fills the row must set only the
        /// flags it actually compared.
        /// </summary>
        public bool? CrawlStatusChange { get; set; }
        public bool? IndexableStatusChange { get; set; }
        public bool? CanonicalUrlChange { get; set; }
        public bool? WordCountChange { get; set; }
        public bool? InternalFollowInlinkCountChange { get; set; }
        public bool? InternalFollowedInlinkUrlCountChange { get; set; }
        public bool? OutgoingInternalLinkCountChange { get; set; }
        public bool? OutgoingExternalLinkCountChange { get; set; }
        public bool? SchemaEntitiesChange { get; set; }
        public bool? GoogleSearchFeaturesChange { get; set; }
        public bool? TitleChange { get; set; }
        public bool? Header1Change { get; set; }
        public bool? MetaDescriptionChange { get; set; }
        public bool? HtmlTextChange { get; set; }
        public bool? BodyTextChange { get; set; }
    }
}
