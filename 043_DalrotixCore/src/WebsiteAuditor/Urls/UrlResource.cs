/*
 * Holds everything recorded for one URL in a website audit: where it came from, its HTTP response,
 * caching and file details, URL structure checks and keys linking it to a crawl. This part of the
 * partial class is data only, with plain auto-properties except for one computed property. Most
 * properties carry a ReportColumn attribute giving a heading, a group name, either default or a
 * subgroup name, a placeholder value and one or more ReportUrlScope values. AuditTypeScope ties a
 * property to a kind of audit, and QueryFilter gives input hint text. The two using aliases make
 * UriSource and UrlType resolve to exactly the named types, whatever else the other imported
 * namespaces bring in.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Common.Data;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.History;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Reporting;
using UriSource = Dalrotix.Core.Uris.UriSource;
using UrlType = Dalrotix.Core.WebsiteAuditor.Urls.UrlType;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

public sealed partial class UrlResource
{
    /// <summary>
    /// Computed on every read from UrlFile and never stored, so it always matches UrlFile and is
    /// null while UrlFile is unset. It lets the same value appear again under a second heading.
    /// </summary>
    [ReportColumn("Download File Name", "URL", default, "--", ReportUrlScope.All)]
    public string DownloadFile => UrlFile;

    /// <summary>
    /// The placeholder here is CrawlSource.Crawler, but the property is a non-nullable enum. Until
    /// it is set, it holds the enum's zero value.
    /// </summary>
    [ReportColumn("Crawl Source", "Source", default, CrawlSource.Crawler, ReportUrlScope.All)]
    public CrawlSource CrawlSource { get; set; }
    
    [ReportColumn("URL Source", "Source", default, UriSource.Anchor, ReportUrlScope.All)]
    public UriSource? UrlSource { get; set; }
    
    /// <summary>
    /// The placeholder names the enum by its full namespace because the property in this class has
    /// the same simple name, IsolatedReason. The same pattern is used for Compression, ContentType
    /// and UrlType below.
    /// </summary>
    [ReportColumn("Isolated Reason", "Source", default, Dalrotix.Core.Crawler.IsolatedReason.None, ReportUrlScope.All)]
    public IsolatedReason? IsolatedReason { get; set; }
    
    [ReportColumn("First Parent URL", "Source", default, "None", ReportUrlScope.All)]
    public string? ParentUrl { get; set; }
    
    
    /// <summary>
    /// These Found* flags are set independently, so one URL can be true for several sources at
    /// once. Unlike its siblings, FoundInMulitpleSitemaps is nullable, so it can also be null
    /// rather than false.
    /// </summary>
    [ReportColumn("Found by Crawler", "Source", default, false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.All)]
    public bool FoundInCrawl { get; set; }

    [ReportColumn("Found in Sitemaps", "Source", default, false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.XmlSitemaps)]
    public bool FoundInSitemap { get; set; }

    [ReportColumn("Found in Multiple Sitemaps", "Source", default, false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.XmlSitemaps)]
    public bool? FoundInMulitpleSitemaps { get; set; }

    [ReportColumn("Found in Google Analytics", "Source", default, false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
    public bool FoundInGoogleAnalytics { get; set; }

    [ReportColumn("Found in Google Search Analytics", "Source", default, false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.GoogleSearchConsole)]
    public bool FoundInGoogleSearchConsole { get; set; }
    
    [ReportColumn("Found in URL List", "Source", default, false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.UrlList)]
    public bool FoundInUrlList { get; set; }
    
    [ReportColumn("Published Time", "Article", default, "Not Found", ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.SEO)]
    public DateTime? PublishedDateTime { get; set; }
    
    [ReportColumn("Modified Time", "Article", default, "Not Found", ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.SEO)]
    public DateTime? ModifiedDateTime { get; set; }
    
    /// <summary>
    /// In the QueryFilter, the hint text is followed by 100 and 600, which bracket the three-digit
    /// range that HTTP status codes use.
    /// </summary>
    [ReportColumn("HTTP Status Code", "HTTP Response", "HTTP Status", null, ReportUrlScope.All)]
    [QueryFilter("e.g. 404", 100, 600)]
    public int? HttpStatus { get; set; }
    
    [ReportColumn("HTTP Status", "HTTP Response", "HTTP Status", null, ReportUrlScope.All)]
    [QueryFilter("e.g. OK or Not Found")]
    public string? HttpStatusDescription { get; set; }
    
    [ReportColumn("HTTP Error Message", "HTTP Response", "HTTP Status", "None", ReportUrlScope.All)]
    public string? HttpException { get; set; }

    /// <summary>
    /// Has no ReportColumn, so it is stored with the URL but not given a report heading here.
    /// </summary>
    public long CdnWafProviders { get; set; }
    
    /// <summary>
    /// Compression, Cache-Control and Connection are reported for Internal and Resource scopes.
    /// ETag below is reported for Resource only.
    /// </summary>
    [ReportColumn("Compression", "HTTP Response", "HTTP Cache", Dalrotix.Core.Http.Compression.None, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public Compression? Compression { get; set; }
    
    [ReportColumn("Cache-Control", "HTTP Response", "HTTP Cache", "--", ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public string? CacheControl { get; set; }
    
    [ReportColumn("Connection", "HTTP Response", "HTTP Cache", "--", ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public string? Connection { get; set; }

    [ReportColumn("ETag", "HTTP Response", "HTTP Cache", "--", ReportUrlScope.Resource)]
    public string? ETag { get; set; }

    /// <summary>
    /// Stored as a nullable int rather than a date, with 0 as its placeholder, even though the
    /// heading reads Expires Date.
    /// </summary>
    [ReportColumn("Expires Date", "HTTP Response", "HTTP Cache", 0, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public int? Expires { get; set; }
    
    [ReportColumn("Vary", "HTTP Response", "HTTP Cache", "--", ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public string? Vary { get; set; }


    /// <summary>
    /// The per-cookie list has no report column. TotalCookies is a separate stored count, not
    /// derived from this list, so changing one does not update the other.
    /// </summary>
    public IList<UrlCookieInfo> Cookies { get; set; }
    
    [ReportColumn("No. Cookies", "HTTP Response", "HTTP Cookies", "--", ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public int TotalCookies { get; set; }
    
    [ReportColumn("Content Type", "File", default, Dalrotix.Core.Http.ContentType.Unknown, ReportUrlScope.All)]
    public ContentType? ContentType { get; set; }

    [ReportColumn("Mime-Type", "File", default, "--", ReportUrlScope.All)]
    public string? HttpContentType { get; set; }

    /// <summary>
    /// FileByteSize is reported for Internal and Resource scopes. PageByteSize below is reported
    /// for Internal only, and both headings are in KiB.
    /// </summary>
    [ReportColumn("File Size (KiB)", "File", default, 0, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public decimal? FileByteSize { get; set; }

    [ReportColumn("Total Page Size (KiB)", "File", default, 0, ReportUrlScope.Internal)]
    public decimal? PageByteSize { get; set; }

    [ReportColumn("Charset", "File", default, "--", ReportUrlScope.Internal)]
    public string? Charset { get; set; }
    
    [ReportColumn("Charset in HTTP Header", "File", default, false, ReportUrlScope.Internal)]
    public bool? CharsetInHttpHeaders { get; set; }

    [ReportColumn("Encoding", "File", default, "--", ReportUrlScope.Internal)]
    public string? Encoding { get; set; }

    [ReportColumn("Last Modified", "File", default, null, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public string? LastModified { get; set; }

    /// <summary>
    /// Marked MigrationIgnore and given no ReportColumn, unlike the data columns around it.
    /// </summary>
    [MigrationIgnore]
    public int RowNumber { get; set; }
    
    // BOOL FIELDS
    public bool? IsRoot { get; set; }
    
    // PRIMARY/FOREIGN KEYS
    public long Id { get; set; }
    
    /// <summary>
    /// Links this URL row to a crawl through a long key. Like Id, it has no report column.
    /// </summary>
    public long WebsiteAuditCrawlId { get; set; }
    
    // DATETIMES
    public DateTime? CrawlStart { get; set; }
    /// <summary>
    /// CrawlStart and CrawlEnd are both nullable and have no link between them in this class, so
    /// either can be null on its own.
    /// </summary>
    public DateTime? CrawlEnd { get; set; }
    
    // ENUMS
    public CrawlStatus? PreviousCrawlStatus { get; set; }
    /// <summary>
    /// FoundStatus, NextFoundStatus and PreviousCrawlStatus are nullable enums with no report
    /// column. Only CrawlStatus below is reported.
    /// </summary>
    public FoundStatus? FoundStatus { get; set; }
    public FoundStatus? NextFoundStatus { get; set; }

    /// <summary>
    /// The parsed System.Uri is kept next to the Url string. Both are non-nullable with no
    /// initializer, so each stays null until assigned.
    /// </summary>
    public System.Uri Uri { get; set; }
    
    [ReportColumn("URL", "URL", default, "--", ReportUrlScope.All)]
    public string Url { get; set; }
    
    [ReportColumn("File", "URL", default, "--", ReportUrlScope.All)]
    public string UrlFile { get; set; }
    
    [ReportColumn("Path", "URL", default, "--", ReportUrlScope.All)]
    public string UrlPath { get; set; }
    
    [ReportColumn("Path Depth", "URL", default, 0, ReportUrlScope.All)]
    public int UrlPathDepth { get; set; }

    /// <summary>
    /// Placeholder is UrlType.Internal, written with the full namespace for the same reason as
    /// IsolatedReason above.
    /// </summary>
    [ReportColumn("URL Type", "URL", default, Dalrotix.Core.WebsiteAuditor.Urls.UrlType.Internal, ReportUrlScope.All)]
    public UrlType? UrlType { get; set; }

    /// <summary>
    /// A non-nullable enum, unlike PreviousCrawlStatus, with CrawlStatus.Error as its report
    /// placeholder.
    /// </summary>
    [ReportColumn("Crawl Status", "URL", default, CrawlStatus.Error, ReportUrlScope.All)]
    public CrawlStatus CrawlStatus { get; set; }

    [ReportColumn("Crawl Error", "URL", default, "--", ReportUrlScope.All)]
    public string? CrawlError { get; set; }

    [QueryFilter("Example http or https")]
    [ReportColumn("Scheme", "URL", default, "--", ReportUrlScope.All)]
    public string? Protocol { get; set; }
    
    /// <summary>
    /// Host is reported only for External and Resource scopes, and IsSubDomain below only for
    /// External. Internal URLs get no Host column.
    /// </summary>
    [ReportColumn("Host", "URL", default, "--", ReportUrlScope.External, ReportUrlScope.Resource)]
    [QueryFilter("example.com")]
    public string? Host { get; set; }

    [ReportColumn("Is Subdomain", "URL", default, false, ReportUrlScope.External)]
    public bool? IsSubDomain { get; set; }
    
    [ReportColumn("Crawl Depth", "URL", default, null, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    [QueryFilter("Enter a number", 0)]
    public int? Depth { get; set; }

    /// <summary>
    /// There are three depth values: UrlPathDepth (reported as Path Depth), Depth (reported as
    /// Crawl Depth, with a QueryFilter taking 0) and this unreported UrlDepth. They are set
    /// independently.
    /// </summary>
    public int? UrlDepth { get; set; }
    
    [ReportColumn("Base URL", "URL", default, "--", ReportUrlScope.Internal)]
    public string? BaseUrl { get; set; }
    
    /// <summary>
    /// UrlHash, NormalisedUrlHash, UrlHashWithoutProcotol and ParentUrlHash all go through
    /// LongToStringConverter when serialised with System.Text.Json.
    /// </summary>
    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHash { get; set; }
    
    [JsonConverter(typeof(LongToStringConverter))]
    public long NormalisedUrlHash { get; set; }

    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHashWithoutProcotol { get; set; }

    /// <summary>
    /// These two nullable flags and IsOrphaned below have no report column.
    /// </summary>
    public bool? UrlHasMixedProtocols { get; set; }
    public bool? LinksToMixedProtocol { get; set; }

    
    /// <summary>
    /// Carries a hash for the parent URL alongside the ParentUrl text above. The two are separate
    /// properties and are not kept in step by this class.
    /// </summary>
    [JsonConverter(typeof(LongToStringConverter))]
    public long ParentUrlHash { get; set; }
    
    public bool? IsOrphaned { get; set; }

    [ReportColumn("URL Contains Double Slash", "URL", default, false, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public bool? UrlPathContainDoubleSlash { get; set; }

    [ReportColumn("URL Contains Repetitive Elements", "URL", default, false, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public bool? UrlPathContainRepetitiveElements { get; set; }

    [ReportColumn("URL Contains Non-ASCII Characters", "URL", default, false, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public bool? UrlContainNonAsciiCharacters { get; set; }

    [ReportColumn("URL Contains Non-Lowercase Characters", "URL", default, false, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public bool? UrlContainNonLowerCaseCharacters { get; set; }

    [ReportColumn("URL Contains Space Characters", "URL", default, false, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public bool? UrlContainSpaceCharacters { get; set; }

    /// <summary>
    /// Both the key count and the boolean flags that follow are stored values. For example,
    /// QueryStringExceedsThreeKeys is not computed from QueryStringKeyCount here.
    /// </summary>
    [ReportColumn("No. Query String Keys", "URL", default, 0, ReportUrlScope.Internal)]
    public int? QueryStringKeyCount { get; set; }

    [ReportColumn("Query String Contains Repetitive Parameters", "URL", default, false, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public bool? QueryStringContainRepetitiveParameters { get; set; }

    [ReportColumn("Query String Contains a Question Mark", "URL", default, false, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public bool? QueryStringContainsQuestionMark { get; set; }

    [ReportColumn("Query String Contains More Than Three Keys", "URL", default, false, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public bool? QueryStringExceedsThreeKeys { get; set; }

    [ReportColumn("Query String Contains Sorted Parameters", "URL", default, false, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    public bool? QueryStringContainsSortedParameters { get; set; }

    /// <summary>
    /// This and the next three query string flags carry AuditTypeScope.SEO as well as their report
    /// scopes.
    /// </summary>
    [ReportColumn("Query String Contains Filtered Parameters", "URL", default, false, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    [AuditTypeScope(AuditTypeScope.SEO)]
    public bool? QueryStringContainsSearchParameters { get; set; }

    [ReportColumn("Query String Contains Paginated Parameters", "URL", default, false, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    [AuditTypeScope(AuditTypeScope.SEO)]
    public bool? QueryStringContainsPaginatedParameters { get; set; }

    [ReportColumn("Query String Contains Session ID Parameters", "URL", default, false, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    [AuditTypeScope(AuditTypeScope.SEO)]
    public bool? QueryStringContainsSessionIdParameters { get; set; }

    [ReportColumn("Query String Contains Tracking Parameters", "URL", default, false, ReportUrlScope.Internal, ReportUrlScope.Resource)]
    [AuditTypeScope(AuditTypeScope.SEO)]
    public bool? QueryStringContainsTrackingParameters { get; set; }

    /// <summary>
    /// Nullable, so it uses NullableLongToStringConverter instead of LongToStringConverter. Its
    /// report column shows the hash value, with 0 as the placeholder.
    /// </summary>
    [ReportColumn("XML Sitemap URL", "URL", default, 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.XmlSitemaps)]
    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? SitemapUrlHash { get; set; }

    /// <summary>
    /// Reported only in Resource scope and tied to the Resources audit type.
    /// </summary>
    [ReportColumn("Is Minified", "File", default, false, ReportUrlScope.Resource)]
    [AuditTypeScope(AuditTypeScope.Resources)]
    public bool? IsMinified { get; set; }
}
