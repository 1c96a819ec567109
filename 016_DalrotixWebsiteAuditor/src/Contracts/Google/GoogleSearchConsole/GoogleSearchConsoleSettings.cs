/*
 * Contracts for Search Console. The settings that drive a fetch cover the account, site, country,
 * device, day window or date range, URL cap and filters. Other types hold the sites a user may
 * access and a sitemap tree with submitted and indexed counts for each content type. The sitemap
 * types mix JSON-mapped fields, which carry JsonPropertyName, with id fields that don't.
 * GoogleSearchConsoleSitemaps wraps the sitemap list under a JSON key named "sitemap".
 */
using System;
using System.Collections.Generic;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Contracts.GeoLocation;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;
using System.Text.Json.Serialization;

namespace Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSearchConsole
{
    public class GoogleSearchConsoleSettings
    {
        /// <summary>
        /// Numeric settings here go through the custom IntConverter instead of default integer
        /// handling; Days and UrlLimit do the same.
        /// </summary>
        [JsonConverter(typeof(IntConverter))]
        public int GoogleAccountId { get; set; }

        [JsonConverter(typeof(BooleanConverter))]
        public bool FetchKeywords { get; set; }

        public string SiteUrl { get; set; }

        public Country Country { get; set; }

        public string Device { get; set; }

        [JsonConverter(typeof(IntConverter))]
        public int Days { get; set; }

        [JsonConverter(typeof(IntConverter))]
        public int UrlLimit { get; set; }

        public DateTime FromDate { get; set; }

        public DateTime ToDate { get; set; }

        public List<GoogleSearchConsoleFilter> Filters { get; set; }

        /// <summary>
        /// Defaults keep a new instance usable: Country is never null, the day window is 30, and
        /// Filters is empty. The 2 is only an initial list capacity, not a limit on the number of
        /// filters.
        /// </summary>
        public GoogleSearchConsoleSettings()
        {
            Country = new Country();
            Days = 30;
            Filters = new List<GoogleSearchConsoleFilter>(2);
        }
    }

    public sealed class GoogleSearchConsoleFilter
    {
        public string Operator { get; set; }

        public string Expression { get; set; }

        public string Items { get; set; }
    }

    public class GoogleSearchConsoleSite
    {
        public string SiteUrl { get; set; }

        public string PermissionLevel { get; set; }
    }

    public class GoogleSearchConsoleSitemaps
    {
        /// <summary>
        /// Binds the JSON array named "sitemap" to Sitemaps, so input that uses a different key
        /// leaves the list null.
        /// </summary>
        [JsonPropertyName("sitemap")]
        public List<GoogleSearchConsoleSitemap> Sitemaps { get; set; }
    }

    public class GoogleSearchConsoleSitemap
    {
        /// <summary>
        /// Id, GoogleSearchConsoleSitemapId and WebsiteAuditCrawlId carry no JsonPropertyName,
        /// unlike the fetched fields below them.
        /// </summary>
        public long Id { get; set; }

        public long GoogleSearchConsoleSitemapId { get; set; }

        public long WebsiteAuditCrawlId { get; set; }

        [JsonPropertyName("path")]
        public string Path { get; set; }

        [JsonPropertyName("lastSubmitted")]
        public DateTime LastSubmitted { get; set; }

        [JsonPropertyName("isPending")]
        [JsonConverter(typeof(Json.Convertors.BooleanConverter))]
        public bool IsPending { get; set; }

        [JsonPropertyName("isSitemapsIndex")]
        [JsonConverter(typeof(Json.Convertors.BooleanConverter))]
        public bool IsSitemapsIndex { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("lastDownloaded")]
        public DateTime LastDownloaded { get; set; }

        [JsonPropertyName("warnings")]
        public long Warnings { get; set; }

        [JsonPropertyName("errors")]
        public long Errors { get; set; }

        [JsonPropertyName("contents")]
        public List<GoogleSearchConsoleSitemapContents> Contents { get; set; }

        /// <summary>
        /// Child sitemaps nest through this list. It has no JsonPropertyName, so its JSON name
        /// comes from the property name and the serializer options.
        /// </summary>
        public List<GoogleSearchConsoleSitemap> Sitemaps { get; set; }
    }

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
