/*
 * Incoming JSON request for sitemap settings, built on ExplorerRequest. Boolean flags are read
 * through BooleanConverter, and crawl sources arrive both as an int list and as one flag per
 * source. Unlike the settings class, depth priorities and change frequencies come as flat number
 * lists with no depth stated per entry, and CDN URLs come as one string.
 */
using System.Text.Json.Serialization;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.XmlSitemaps.Generate;

public class ExplorerXmlSitemapGeneratorSettingsRequest : ExplorerRequest
{
    public List<int> CrawlSources { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool IsConnectedToServer { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool CrawlSourceCrawler { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool CrawlSourceXmlSiteMap { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool CrawlSourceGoogleAnalytics { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool CrawlSourceGoogleSearchAnalytics { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool CrawlSourceUrlList { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool IncludeDownloadsSitemap { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool IncludeImages { get; set; }

    public int MaxImageIncomingReferences { get; set; }
    public string ImageCdnUrlData { get; set; }

    /// <summary>
    /// The initializer makes this true when the JSON omits the field.
    /// </summary>
    [JsonConverter(typeof(BooleanConverter))]
    public bool IncludeImageTitleTag { get; set; } = true;

    [JsonConverter(typeof(BooleanConverter))]
    public bool ZipFiles { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool IncludePriorityTag { get; set; }

    public List<decimal> UrlDepthPriorities { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool IncludeLastModifiedTag { get; set; }
    /// <summary>
    /// Nullable, so the request can leave this date unset.
    /// </summary>
    public DateTime? DefaultLastModifiedDate { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool UseHeaderForLastModified { get; set; } = true;

    [JsonConverter(typeof(BooleanConverter))]
    public bool IncludeChangeFrequencyTag { get; set; }
    /// <summary>
    /// Nullable, so the change-frequency mode and default frequency can both be omitted.
    /// </summary>
    public UrlChangeFrequencySetting? UrlChangeFrequencySetting { get; set; }
    public UrlChangeFrequency? DefaultChangeFrequency { get; set; }

    public List<int> UrlDepthChangeFrequencies { get; set; }

    public string SaveDirectoryPath { get; set; }
}
