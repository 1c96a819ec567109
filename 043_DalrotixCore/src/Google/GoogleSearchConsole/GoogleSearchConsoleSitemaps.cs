/*
 * Shapes for the sitemap list JSON and for the rows the sitemap insert command saves. The
 * JSON-named properties are filled from the response. The id fields are set by the insert command
 * before each row is written.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleSearchConsole
{
    public class GoogleSearchConsoleSitemaps
    {
        [JsonPropertyName("sitemap")]
        public List<GoogleSearchConsoleSitemap> Sitemaps { get; set; }
    }

    /// <summary>
    /// One sitemap, possibly an index with child sitemaps, stored as a row linked to its parent and
    /// to its crawl.
    /// </summary>
    public class GoogleSearchConsoleSitemap
    {
        /// <summary>
        /// Row id, set from the insert result. GoogleSearchConsoleSitemapId holds the parent
        /// sitemap's id, or 0 at the top level, and WebsiteAuditCrawlId ties the row to one crawl.
        /// </summary>
        public long Id { get; set; }
        public long GoogleSearchConsoleSitemapId { get; set; }
        public long WebsiteAuditCrawlId { get; set; }
        
        [JsonPropertyName("path")]
        public string Path { get; set; }

        [JsonPropertyName("lastSubmitted")]
        public DateTime LastSubmitted { get; set; }

        [JsonPropertyName("isPending")]
        public bool IsPending { get; set; }

        [JsonPropertyName("isSitemapsIndex")]
        public bool IsSitemapsIndex { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("lastDownloaded")]
        public DateTime LastDownloaded { get; set; }

        [JsonPropertyName("warnings")]
        public long Warnings { get; set; }

        [JsonPropertyName("errors")]
        public long Errors { get; set; }
        
        /// <summary>
        /// A sitemap whose Contents has no items is not saved by the insert command, and neither
        /// are its children.
        /// </summary>
        [JsonPropertyName("contents")]
        public List<GoogleSearchConsoleSitemapContents> Contents { get; set; }
        
        /// <summary>
        /// Has no JSON name attribute. The insert command saves these children recursively, with
        /// this sitemap's Id as their parent id.
        /// </summary>
        public List<GoogleSearchConsoleSitemap> Sitemaps { get; set; }
    }

    /// <summary>
    /// One contents entry: a type with submitted and indexed counts, saved with its sitemap's row
    /// id and its crawl id.
    /// </summary>
    public class GoogleSearchConsoleSitemapContents
    {
        public long Id { get; set; }
        public long GoogleSearchConsoleSitemapId { get; set; }
        public long WebsiteAuditCrawlId { get; set; }
        
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("submitted")]
        public long Submitted { get; set; }

        [JsonPropertyName("indexed")]
        public long Indexed { get; set; }
    }
}
