/*
 * Builds a flat snapshot of one finished or running audit crawl, meant for serialization as
 * historical data. Fill is the single entry point. It copies identity fields from the audit and
 * crawl. It then copies same-named values from the crawl's HintStatistics by reflection. After
 * that it turns saved aggregate query results, stored as JSON and read through the process
 * database session, into string-keyed dictionaries and averages. Last, it groups the hint list
 * into per-section priority summaries. Most dictionaries are filled with Add, so Fill expects a
 * fresh instance: running it twice on the same object throws when a hint dictionary already holds
 * its keys.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Api.Attributes;
using Dalrotix.Core.Content;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.StructuredData.Queries;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Content.Queries;
using Dalrotix.Core.WebsiteAuditor.Crawl.Queries;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.International.Queries;
using Dalrotix.Core.WebsiteAuditor.Links.Query;
using Dalrotix.Core.WebsiteAuditor.Performance;
using Dalrotix.Core.WebsiteAuditor.Performance.Queries;
using Dalrotix.Json;
using Dalrotix.Json.Convertors;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Auditing;

namespace Dalrotix.Core.Api.Data;

public sealed class WebsiteAuditHistoricalDataItem
{
    /// <summary>
    /// Cached once per type so FillScores does not reflect on every call; it lists the public
    /// properties of HintStatistics that FillScores matches by exact, case-sensitive name.
    /// </summary>
    private static readonly PropertyInfo[] _hintStatisticsProperties = typeof(HintStatistics).GetProperties();
    /// <summary>
    /// Holds every public property of this class, including the hint dictionaries and the [Ignored]
    /// counters. FillScores walks all of them and filters by name, not by attribute.
    /// </summary>
    private static readonly PropertyInfo[] _websiteAuditHistoricalDataProperties = typeof(WebsiteAuditHistoricalDataItem).GetProperties();

    /// <summary>
    /// The JSON name differs from the C# name, so API consumers see project_id while Fill sets this
    /// from the audit's Id.
    /// </summary>
    [JsonPropertyName("project_id")]
    public long WebsiteAuditId { get; set; }

    /// <summary>
    /// Serialized as crawl_id; Fill copies it from the crawl entity's Id.
    /// </summary>
    [JsonPropertyName("crawl_id")]
    public long WebsiteAuditCrawlId { get; set; }

    /// <summary>
    /// Serialized as project_name; Fill takes it from the audit's Name, not from the Url.
    /// </summary>
    [JsonPropertyName("project_name")]
    public string Project { get; set; }

    public string Url { get; set; }

    /// <summary>
    /// Nullable, so it stays null in the output when the audit has no schedule set.
    /// </summary>
    public RecurrentAuditInterval? ScheduledInterval { get; set; }

    /// <summary>
    /// Falls back to the local time at the moment Fill runs when the crawl has no Started value, so
    /// it is never left at DateTime.MinValue.
    /// </summary>
    public DateTime StartDate { get; set; }

    /// <summary>
    /// Only set when the crawl has a Finished value; otherwise it keeps default(DateTime).
    /// </summary>
    public DateTime EndDate { get; set; }

    /// <summary>
    /// Score and count properties like this one are not assigned directly in Fill. They get a value
    /// only when FillScores finds a HintStatistics property with the same name, and otherwise stay
    /// 0.
    /// </summary>
    public int SiteScore { get; set; }

    public int SeoScore { get; set; }

    public int CrawledUrls { get; set; }

    public int CrawledSuccessUrls { get; set; }

    public int CrawledNotFoundUrls { get; set; }

    public int CrawledDisallowedUrls { get; set; }

    public int CrawledRedirectedUrls { get; set; }

    public int CrawledTimedOutUrls { get; set; }

    public int CrawledForbiddenUrls { get; set; }

    public int CrawledErrorUrls { get; set; }

    /// <summary>
    /// Always holds eleven buckets, "0" through "9" and "10+", after FillCrawlDepth runs, even when
    /// no saved depth data exists.
    /// </summary>
    public Dictionary<string, int> CrawlDepth { get; set; }

    /// <summary>
    /// Replaced by FetchDictionarySavedQuery with a new dictionary. It is empty, not null, when the
    /// saved query has no data.
    /// </summary>
    public Dictionary<string, int> AllHttpStatusCodes { get; set; }

    public int InternalUrlsScore { get; set; }

    public int InternalUrls { get; set; }

    public int InternalSuccessfulUrls { get; set; }

    public int InternalNotFoundUrls { get; set; }

    public int InternalRedirectedUrls { get; set; }

    public int InternalDisallowedUrls { get; set; }

    public int InternalTimedOutUrls { get; set; }

    public int InternalForbiddenUrls { get; set; }

    public int InternalErrorUrls { get; set; }

    public int InternalSuccessfulHtmlUrls { get; set; }

    public int InternalNonHtmlUrls { get; set; }

    public int InternalBrokenUrls { get; set; }

    public Dictionary<string, int> InternalHttpStatusCodes { get; set; }

    public int ResourceUrls { get; set; }

    public int ResourceSuccessfulUrls { get; set; }

    public int ResourceNotFoundUrls { get; set; }

    public int ResourceRedirectedUrls { get; set; }

    public int ResourceDisallowedUrls { get; set; }

    public int ResourceTimedOutUrls { get; set; }

    public int ResourceForbiddenUrls { get; set; }

    public int ResourceErrorUrls { get; set; }

    public int InternalCssUrls { get; set; }

    public int InternalJavaScriptUrls { get; set; }

    public int InternalImagesUrls { get; set; }

    public int ExternalCssUrls { get; set; }

    public int ExternalJavaScriptUrls { get; set; }

    public int ExternalImagesUrls { get; set; }

    public Dictionary<string, int> ResourceHttpStatusCodes { get; set; }

    public int ExternalUrls { get; set; }

    public int ExternalSuccessfulUrls { get; set; }

    public int ExternalNotFoundUrls { get; set; }

    public int ExternalRedirectedUrls { get; set; }

    public int ExternalDisallowedUrls { get; set; }

    public int ExternalTimedOutUrls { get; set; }

    public int ExternalForbiddenUrls { get; set; }

    public int ExternalErrorUrls { get; set; }

    public Dictionary<string, int> ExternalHttpStatusCodes { get; set; }

    public int IndexabilityScore { get; set; }

    public int IndexableHtmlUrls { get; set; }

    public int NonIndexableHtmlUrls { get; set; }

    /// <summary>
    /// Filled from the canonical status aggregate query. The JSON name is set explicitly because it
    /// differs from the default naming of the property.
    /// </summary>
    [JsonPropertyName("canonical_status")]
    [ExportData(typeof(CanonicalStatus))]
    public Dictionary<string, int> CanonicalStatus { get; set; }

    /// <summary>
    /// The JSON name says indexable while the property says indexability. The data comes from the
    /// indexation status aggregate query.
    /// </summary>
    [JsonPropertyName("indexable_status")]
    [ExportData(typeof(IndexableStatus))]
    public Dictionary<string, int> IndexabilityStatus { get; set; }

    /// <summary>
    /// Serialized as pagination_status and filled from the pagination aggregate saved query.
    /// </summary>
    [JsonPropertyName("pagination_status")]
    public Dictionary<string, int> Pagination { get; set; }

    /// <summary>
    /// Built from four HintStatistics counters rather than a saved query, so it always has the same
    /// four keys once Fill has run.
    /// </summary>
    [JsonPropertyName("isolated_urls")]
    public Dictionary<string, int> IsolatedUrls { get; set; }

    /// <summary>
    /// The six Rendered*Status dictionaries each come from their own render-status aggregate query.
    /// Each one is empty when that query has stored nothing.
    /// </summary>
    [ExportData(typeof(RenderedStatus))]
    public Dictionary<string, int> RenderedTitleStatus { get; set; }

    [ExportData(typeof(RenderedStatus))]
    public Dictionary<string, int> RenderedMetaDescriptionStatus { get; set; }

    [ExportData(typeof(RenderedStatus))]
    public Dictionary<string, int> RenderedMetaRobotsStatus { get; set; }

    [ExportData(typeof(RenderedStatus))]
    public Dictionary<string, int> RenderedCanonicalStatus { get; set; }

    [ExportData(typeof(RenderedStatus))]
    public Dictionary<string, int> RenderedInternalLinksStatus { get; set; }

    [ExportData(typeof(RenderedStatus))]
    public Dictionary<string, int> RenderedExternalLinksStatus { get; set; }

    public int OnPageScore { get; set; }

    public int ImageUrlsWithAltText { get; set; }

    public int ImageUrlsMissingAltText { get; set; }

    public int UrlsWithImagesWithoutAltText { get; set; }

    /// <summary>
    /// Written by TagIdentification with the fixed keys Missing, More than one and Found, taken
    /// from a direct aggregate query rather than saved data.
    /// </summary>
    [JsonPropertyName("header1_identification")]
    [ExportData(typeof(ContentIndentifcation))]
    public Dictionary<string, int> Header1Indentifcation { get; set; }

    [JsonPropertyName("meta_description_identification")]
    [ExportData(typeof(ContentIndentifcation))]
    public Dictionary<string, int> MetaDescriptionIndentifcation { get; set; }

    [JsonPropertyName("title_identification")]
    [ExportData(typeof(ContentIndentifcation))]
    public Dictionary<string, int> TitleIndentifcation { get; set; }

    /// <summary>
    /// Written by TagLengths with the fixed keys Empty, Good, Short and Long.
    /// </summary>
    [JsonPropertyName("header1_length")]
    [ExportData(typeof(ContentLength))]
    public Dictionary<string, int> Header1Length { get; set; }

    [JsonPropertyName("meta_description_length")]
    [ExportData(typeof(ContentLength))]
    public Dictionary<string, int> MetaDescriptionLength { get; set; }

    [JsonPropertyName("title_length")]
    [ExportData(typeof(ContentLength))]
    public Dictionary<string, int> TitleLength { get; set; }

    public int DuplicateContentScore { get; set; }

    public int UrlsWithDuplicateContent { get; set; }

    public int NearDuplicate { get; set; }

    public int UrlsWithDuplicateTitle { get; set; }

    public int UrlsWithDuplicateMetaDescription { get; set; }

    public int UrlsWithDuplicateTitleAndMetaDescription { get; set; }

    public int DuplicateUrlsWithSamePathAndQueryStringInDifferentOrder { get; set; }

    /// <summary>
    /// Six fixed keys built from HintStatistics by FillDuplicateContentByType. "Similar" carries
    /// the near-duplicate count.
    /// </summary>
    public Dictionary<string, int> DuplicateContentByType { get; set; }

    public int SocialScore { get; set; }

    public int LinksScore { get; set; }

    public long InternalLinks { get; set; }

    public long UniqueInternalLinks { get; set; }

    public long InternalFollowedLinks { get; set; }

    public long UniqueInternalFollowedLinks { get; set; }

    public long InternalNofollowedLinks { get; set; }

    public long UniqueInternalNofollowedLinks { get; set; }

    public long InternalBrokenLinks { get; set; }

    public long InternalUniqueBrokenLinks { get; set; }

    public long InternalSuccessLinks { get; set; }

    public long InternalUniqueSuccessLinks { get; set; }

    public long InternalNotFoundLinks { get; set; }

    public long InternalUniqueNotFoundLinks { get; set; }

    public long InternalRedirectLinks { get; set; }

    public long InternalUniqueRedirectLinks { get; set; }

    public long InternalErrorLinks { get; set; }

    public long InternalUniqueErrorLinks { get; set; }

    public long InternalForbiddenLinks { get; set; }

    public long InternalUniqueForbiddenLinks { get; set; }

    public long InternalTimeoutLinks { get; set; }

    public long InternalUniqueTimeoutLinks { get; set; }

    public long InternalNotCrawledLinks { get; set; }

    public long InternalUniqueNotCrawledLinks { get; set; }

    public long InternalJavaScriptLinks { get; set; }

    public long UniqueInternalJavaScriptLinks { get; set; }

    public long ExternalLinks { get; set; }

    public long UniqueExternalLinks { get; set; }

    public long ExternalFollowedLinks { get; set; }

    public long UniqueExternalFollowedLinks { get; set; }

    public long ExternalNofollowedLinks { get; set; }

    public long UniqueExternalNofollowedLinks { get; set; }

    public long ExternalBrokenLinks { get; set; }

    public long ExternalUniqueBrokenLinks { get; set; }

    public long ExternalSuccessLinks { get; set; }

    public long ExternalUniqueSuccessLinks { get; set; }

    public long ExternalNotFoundLinks { get; set; }

    public long ExternalUniqueNotFoundLinks { get; set; }

    public long ExternalRedirectLinks { get; set; }

    public long ExternalUniqueRedirectLinks { get; set; }

    public long ExternalErrorLinks { get; set; }

    public long ExternalUniqueErrorLinks { get; set; }

    public long ExternalForbiddenLinks { get; set; }

    public long ExternalUniqueForbiddenLinks { get; set; }

    public long ExternalTimeoutLinks { get; set; }

    public long ExternalUniqueTimeoutLinks { get; set; }

    public long ExternalNotCrawledLinks { get; set; }

    public long ExternalUniqueNotCrawledLinks { get; set; }

    public long ExternalJavaScriptLinks { get; set; }

    public long UniqueExternalJavaScriptLinks { get; set; }

    public int XmlSitemapsScore { get; set; }

    public int SitemapUrls { get; set; }

    public int NotFoundSitemapUrls { get; set; }

    public int ErrorSitemapUrls { get; set; }

    public int ForbiddenSitemapUrls { get; set; }

    public int DisallowedSitemapUrls { get; set; }

    public int RedirectedSitemapUrls { get; set; }

    public int IndexableSitemapUrls { get; set; }

    public int NonIndexableSitemapUrls { get; set; }

    public int NoindexedSitemapUrls { get; set; }

    public int CanonicalizedSitemapUrls { get; set; }

    public int UrlsWithStructuredData { get; set; }

    public int UrlsWithoutStructuredData { get; set; }

    public int UrlsWithGoogleSearchFeatures { get; set; }

    public int UrlsWithoutGoogleSearchFeatures { get; set; }

    public int UrlsWithPassedSchemaEntities { get; set; }

    public int UrlsWithFailedSchemaEntities { get; set; }

    public int UrlsWithPassedGoogleSearchFeatures { get; set; }

    public int UrlsWithFailedGoogleSearchFeatures { get; set; }

    public Dictionary<string, int> StructuredDataErrors { get; set; }

    public Dictionary<string, int> StructuredDataFormats { get; set; }

    public int TotalOrganicVisits { get; set; }

    public int TotalMobileOrganicVisits { get; set; }

    public int TotalDesktopOrganicVisits { get; set; }

    public int TotalTabletOrganicVisits { get; set; }

    public int UrlsWithNoOrganicSearchTraffic { get; set; }

    public int InternationalScore { get; set; }

    public int UrlsWithHreflangAnnotations { get; set; }

    public int UrlsMissingHreflangAnnotations { get; set; }

    public int UniqueHreflangAnnotations { get; set; }

    public int ExternalHreflangUrls { get; set; }

    public int PerformanceScore { get; set; }

    /// <summary>
    /// Stays null, not empty, when the performance score saved query has no data, because
    /// FillPerformanceScrores returns before creating it.
    /// </summary>
    [ExportData(typeof(MetricStatus))]
    public Dictionary<string, int> PerformanceScores { get; set; }

    /// <summary>
    /// The chart-series dictionaries map each series name to its Y value. CLS always reads the same
    /// query, while the other five pick a mobile or desktop query from the audit settings.
    /// </summary>
    [ExportData(typeof(MetricStatus))]
    public Dictionary<string, decimal> CLS { get; set; }

    [ExportData(typeof(MetricStatus))]
    public Dictionary<string, decimal> FCP { get; set; }

    [ExportData(typeof(MetricStatus))]
    public Dictionary<string, decimal> LCP { get; set; }

    [ExportData(typeof(MetricStatus))]
    public Dictionary<string, decimal> TBT { get; set; }

    [ExportData(typeof(MetricStatus))]
    public Dictionary<string, decimal> TTFB { get; set; }

    [ExportData(typeof(MetricStatus))]
    public Dictionary<string, decimal> TTI { get; set; }

    /// <summary>
    /// Pre-created with an ordinal comparer so FillTopInternalLinkedPages can add to it directly.
    /// It keeps at most ten URLs.
    /// </summary>
    [JsonPropertyName("top_linked_urls")]
    public Dictionary<string, int> TopLinkedUrls { get; set; } = new(StringComparer.Ordinal);

    public int MobileFriendlyScore { get; set; }

    public int SecurityScore { get; set; }

    public Dictionary<string, int> Hreflang { get; set; }

    public Dictionary<string, int> HtmlLang { get; set; }

    /// <summary>
    /// Every *Hints dictionary is pre-created so FillHints can Add its Importance, Types and Hints
    /// entries without a null check. FillScores skips these properties by their Hints suffix.
    /// </summary>
    public Dictionary<string, object> AuditHints { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, object> SeoHints { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, object> PerformanceHints { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, object> InternalHints { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, object> LinksHints { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, object> AccessibilityHints { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, object> IndexabilityHints { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, object> DuplicateContentHints { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, object> SocialHints { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, object> OnPageHints { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, object> SecurityHints { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, object> MobileFriendlyHints { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, object> AmpHints { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, object> InternationalHints { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, object> XmlSitemapsHints { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, object> TrafficHints { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Not assigned directly by Fill. Only FillScores could set it, through a same-named
    /// HintStatistics property.
    /// </summary>
    public string SerializedHintStatistics { get; set; }

    public HintStatistics HintStatistics { get; set; }

    public string SerializedSettings { get; set; }

    /// <summary>
    /// The [Ignored] counters still take part in FillScores' name matching, because that loop does
    /// not inspect attributes.
    /// </summary>
    [Ignored]
    public int TitleEmpty { get; set; }

    [Ignored]
    public int TitleMissing { get; set; }

    [Ignored]
    public int TitleFoundMoreThanOnce { get; set; }

    [Ignored]
    public int TitleTooLong { get; set; }

    [Ignored]
    public int TitleTooShort { get; set; }

    [Ignored]
    public int MetaDescriptionEmpty { get; set; }

    [Ignored]
    public int MetaDescriptionMissing { get; set; }

    [Ignored]
    public int MetaDescriptionFoundMoreThanOnce { get; set; }

    [Ignored]
    public int MetaDescriptionTooLong { get; set; }

    [Ignored]
    public int MetaDescriptionTooShort { get; set; }

    [Ignored]
    public int Header1Empty { get; set; }

    [Ignored]
    public int Header1Missing { get; set; }

    [Ignored]
    public int Header1FoundMoreThanOnce { get; set; }

    [Ignored]
    public int Header1TooLong { get; set; }

    [Ignored]
    public int Header1TooShort { get; set; }

    /// <summary>
    /// Each Average* value is one decimal read from a saved average query. It is 0 when that query
    /// stored nothing, and it does not depend on the mobile setting.
    /// </summary>
    [JsonPropertyName("average_cls")]
    public decimal AverageCLS { get; set; }

    [JsonPropertyName("average_fcp")]
    public decimal AverageFCP { get; set; }

    [JsonPropertyName("average_lcp")]
    public decimal AverageLCP { get; set; }

    [JsonPropertyName("average_ttfb")]
    public decimal AverageTTFB { get; set; }

    [JsonPropertyName("average_tbt")]
    public decimal AverageTBT { get; set; }

    [JsonPropertyName("average_tti")]
    public decimal AverageTTI { get; set; }

    /// <summary>
    /// The crawl's HintStatistics must be non-null. FillScores reads properties from it by
    /// reflection, and FillDuplicateContentByType and FillIsolatedUrls dereference it directly.
    /// </summary>
    public void Fill(
        IProcessDatabaseSession processDatabaseSession,
        WebsiteAudit websiteAudit,
        WebsiteAuditCrawl websiteAuditCrawl)
    {
        WebsiteAuditId = websiteAudit.Id;
        WebsiteAuditCrawlId = websiteAuditCrawl.Id;
        Url = websiteAudit.Url;
        ScheduledInterval = websiteAudit.ScheduledInterval;
        Project = websiteAudit.Name;
        // DateTime.Now is local time, so the fallback start is not UTC.
        StartDate = websiteAuditCrawl.Started ?? DateTime.Now;
        if (websiteAuditCrawl.Finished.HasValue)
        {
            EndDate = websiteAuditCrawl.Finished.Value;
        }

        // Runs before the dictionary fillers. Any property it sets by name that Fill later assigns
        // again ends up with the later value.
        FillScores(websiteAuditCrawl);

        // Each of these helpers assigns a fresh dictionary before adding keys, so a key clash can
        // only come from the fixed keys themselves.
        FillDuplicateContentByType(websiteAuditCrawl.HintStatistics);

        FillIsolatedUrls(websiteAuditCrawl.HintStatistics);

        // Each saved-query read is a separate session Query call. A missing or empty stored result
        // gives an empty dictionary instead of an exception.
        AllHttpStatusCodes = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Crawl.Queries.HttpStatusAggregateAllQuery");

        InternalHttpStatusCodes = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Crawl.Queries.HttpStatusAggregateInternalQuery");

        ExternalHttpStatusCodes = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Crawl.Queries.HttpStatusAggregateExternalQuery");

        ResourceHttpStatusCodes = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Crawl.Queries.HttpStatusAggregateResourceQuery");

        StructuredDataErrors = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.StructuredData.Queries.FetchErrorTypeAggregateQuery");

        StructuredDataFormats = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.StructuredData.Queries.FetchFormatTypeAggregateQuery");

        Pagination = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Crawl.Queries.PaginationAggregateQuery");

        CanonicalStatus = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Indexability.Queries.FetchCanonicalStatusAggregateQuery");

        IndexabilityStatus = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Indexability.Queries.FetchIndexationStatusAggregateQuery");

        Hreflang = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.International.Queries.HreflangCountAggregateQuery");

        HtmlLang = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.International.Queries.HtmlLangCountAggregateQuery");

        RenderedExternalLinksStatus = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Links.Queries.FetchExternalLinkRenderStatusAggregateQuery");

        RenderedInternalLinksStatus = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Links.Queries.FetchInternalLinkRenderStatusAggregateQuery");

        RenderedMetaDescriptionStatus = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Content.Queries.FetchMetaDescriptionRenderStatusAggregateQuery");

        RenderedMetaRobotsStatus = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Indexability.Queries.FetchMetaRobotsRenderStatusAggregateQuery");

        RenderedTitleStatus = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Content.Queries.FetchTitleRenderStatusAggregateQuery");

        RenderedCanonicalStatus = FetchDictionarySavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Indexability.Queries.FetchCanonicalRenderStatusAggregateQuery");

        // core web vitals
        CLS = FillChartSeriesSavedQuery(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.ClsAggregateQuery");

        // The device setting of the audit decides which FCP, LCP, TBT and TTI queries are read.
        // Both branches assign the same five properties, so none stays null.
        if (websiteAudit.Settings.IsMobile)
        {
            FCP = FillChartSeriesSavedQuery(
                processDatabaseSession,
                "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.FcpAggregateQuery");

            LCP = FillChartSeriesSavedQuery(
                processDatabaseSession,
                "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.LcpAggregateQuery");

            TBT = FillChartSeriesSavedQuery(
                processDatabaseSession,
                "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.TbtAggregateQuery");

            TTFB = FillChartSeriesSavedQuery(
                processDatabaseSession,
                "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.TtfbAggregateQuery");

            TTI = FillChartSeriesSavedQuery(
                processDatabaseSession,
                "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.TtiAggregateQuery");
        }
        else
        {
            FCP = FillChartSeriesSavedQuery(
                processDatabaseSession,
                "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.FcpAggregateDesktopQuery");

            LCP = FillChartSeriesSavedQuery(
                processDatabaseSession,
                "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.LcpAggregateDesktopQuery");

            TBT = FillChartSeriesSavedQuery(
                processDatabaseSession,
                "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.TbtAggregateDesktopQuery");

            // TTFB reads the same query name in the desktop branch as in the mobile branch.
            TTFB = FillChartSeriesSavedQuery(
                processDatabaseSession,
                "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.TtfbAggregateQuery");

            TTI = FillChartSeriesSavedQuery(
                processDatabaseSession,
                "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.TtiAggregateDesktopQuery");
        }

        // Averages go through the generic reader, which yields default(decimal), 0, when nothing
        // is stored.
        AverageCLS = FillPropertyNameSavedQuery<decimal>(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.ClsAverageQuery");

        AverageFCP = FillPropertyNameSavedQuery<decimal>(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.FcpAverageQuery");

        AverageLCP = FillPropertyNameSavedQuery<decimal>(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.LcpAverageQuery");

        AverageTBT = FillPropertyNameSavedQuery<decimal>(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.TbtAverageQuery");

        AverageTTFB = FillPropertyNameSavedQuery<decimal>(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.TtfbAverageQuery");

        AverageTTI = FillPropertyNameSavedQuery<decimal>(
            processDatabaseSession,
            "Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials.TtiAverageQuery");

        // Unlike the saved-query readers, this and TagLengths run live aggregate queries and
        // overwrite the identification and length dictionaries.
        TagIdentification(processDatabaseSession);

        TagLengths(processDatabaseSession);

        FillPerformanceScrores(processDatabaseSession);

        FillCrawlDepth(processDatabaseSession);

        // TopLinkedUrls is only added to, never replaced, so the ten-entry cap applies per
        // instance.
        FillTopInternalLinkedPages(processDatabaseSession);

        // The client is built for this crawl. LoadCache is then called statically on the
        // HintsClient type before FetchAll reads the hints on the instance.
        var hintsClient = new HintsClient(websiteAuditCrawl, LicenseType.None);

        HintsClient.LoadCache(websiteAuditCrawl, processDatabaseSession, LicenseType.Pro);

        // The fetched hint list is shared across all sixteen section filters in FillAllHints. This
        // passes the current instance as the target.
        FillAllHints(hintsClient.FetchAll(), websiteAuditCrawl.HintStatistics, this);
    }

    /// <summary>
    /// Copies every HintStatistics value whose property name equals a property here, except the
    /// *Hints properties. Score properties are forced to 0 when the crawl settings turned their
    /// audit area off. For example, with DoLinkAnalysis false, LinksScore becomes 0 even if
    /// HintStatistics holds 87. The source and target property types must be assignable, or
    /// SetValue throws.
    /// </summary>
    internal void FillScores(WebsiteAuditCrawl websiteAuditCrawl)
    {
        foreach (var property in _websiteAuditHistoricalDataProperties)
        {
            // Keeps the hint summary dictionaries from being overwritten, since FillHints builds
            // them separately.
            if (property.Name.EndsWith("Hints", StringComparison.Ordinal))
            {
                continue;
            }

            // Linear, ordinal lookup. A property that differs only in letter case is treated as
            // having no match.
            var hintScoreProperty = _hintStatisticsProperties.FirstOrDefault(p => string.Equals(p.Name, property.Name, StringComparison.Ordinal));
            if (hintScoreProperty == default)
            {
                continue;
            }

            var value = hintScoreProperty.GetValue(websiteAuditCrawl.HintStatistics);
            // The value is boxed, so this only skips null reference values. An int 0 from
            // HintStatistics is still copied.
            if (value == default)
            {
                continue;
            }

            // Only names ending in Score go through the settings switch. Every other matched
            // property falls straight through to the copy at the end.
            if (property.Name.EndsWith("Score", StringComparison.Ordinal))
            {
                // Inside this switch, continue moves to the next property of the foreach and skips
                // the final copy, while break leaves the switch and lets the copy run.
                switch (property.Name)
                {
                    case "TemplateScore":
                        // The boxed int 0 fits the int score properties. It would fail for a
                        // property of another type.
                        property.SetValue(this, 0);
                        continue;
                    case "LinksScore":
                        if (!websiteAuditCrawl.Settings.DoLinkAnalysis)
                        {
                            property.SetValue(this, 0);
                            continue;
                        }

                        break;
                    case "AccessibilityScore":
                        if (!websiteAuditCrawl.Settings.DoAccessibility)
                        {
                            property.SetValue(this, 0);
                            continue;
                        }

                        break;
                    case "InternalUrlsScore":
                    case "IndexabilityScore":
                    case "SeoScore":
                    case "OnPageScore":
                    case "RedirectsScore":
                        if (!websiteAuditCrawl.Settings.DoSeoAudit)
                        {
                            property.SetValue(this, 0);
                            continue;
                        }

                        break;
                    case "DuplicateContentScore":
                        // Zeroed only when both the SEO audit and the duplicate content check are
                        // off. Either one being on keeps the copied score.
                        if (!websiteAuditCrawl.Settings.DoSeoAudit && !websiteAuditCrawl.Settings.DoDuplicateContent)
                        {
                            property.SetValue(this, 0);
                            continue;
                        }

                        break;
                    case "SocialScore":
                        // Unlike the duplicate content case, this is zeroed when either the SEO
                        // audit or the social check is off.
                        if (!websiteAuditCrawl.Settings.DoSeoAudit || !websiteAuditCrawl.Settings.DoSocial)
                        {
                            property.SetValue(this, 0);
                            continue;
                        }

                        break;
                    case "SecurityScore":
                        if (!websiteAuditCrawl.Settings.DoSecurity)
                        {
                            property.SetValue(this, 0);
                            continue;
                        }

                        break;
                    case "FrontendScore":
                    case "PageSpeedScore":
                    case "MobileFriendlyScore":
                    case "PerformanceScore":
                        if (!websiteAuditCrawl.Settings.DoFrontend)
                        {
                            property.SetValue(this, 0);
                            continue;
                        }

                        break;
                    case "AmpScore":
                        if (!websiteAuditCrawl.Settings.DoAmpAnalysis)
                        {
                            property.SetValue(this, 0);
                            continue;
                        }

                        break;
                    case "InternationalScore":
                        if (!websiteAuditCrawl.Settings.DoInternationalAnalysis)
                        {
                            property.SetValue(this, 0);
                            continue;
                        }

                        break;
                    case "XmlSitemapsScore":
                        if (!websiteAuditCrawl.Settings.CrawlSitemaps)
                        {
                            property.SetValue(this, 0);
                            continue;
                        }

                        break;
                    case "TrafficScore":
                        if (!websiteAuditCrawl.Settings.CrawlGoogleAnalytics &&
                            !websiteAuditCrawl.Settings.CrawlGoogleSearchConsole)
                        {
                            property.SetValue(this, 0);
                            continue;
                        }

                        break;
                }
            }

            // Reached for non-score matches and for scores whose audit area is enabled. It writes
            // the HintStatistics value unchanged.
            property.SetValue(this, value);
        }
    }

    /// <summary>
    /// Static so callers can fill any instance. The empty section for AuditHints disables section
    /// filtering, so that summary draws on all hints. Each target dictionary must not already
    /// contain Importance, Types or Hints, because FillHints uses Add.
    /// </summary>
    public static void FillAllHints(List<Hint> hints, HintStatistics hintStatistics, WebsiteAuditHistoricalDataItem item)
    {
        // SiteScoreResults feeds the whole-site summary. Any null results object leaves its
        // dictionary empty.
        FillHints(string.Empty, hints, hintStatistics.SiteScoreResults, item.AuditHints);
        // "SEO" is the one section string FillHints treats specially, by accepting a list of hint
        // sections.
        FillHints("SEO", hints, hintStatistics.SeoScoreResults, item.SeoHints);
        FillHints("Performance", hints, hintStatistics.PerformanceScoreResults, item.PerformanceHints);
        FillHints("Internal URLs", hints, hintStatistics.InternalUrlsScoreResults, item.InternalHints);
        FillHints("Links", hints, hintStatistics.LinksScoreResults, item.LinksHints);
        FillHints("Accessibility", hints, hintStatistics.AccessibilityScoreResults, item.AccessibilityHints);
        FillHints("Indexability", hints, hintStatistics.IndexabilityScoreResults, item.IndexabilityHints);
        FillHints("Duplicate Content", hints, hintStatistics.DuplicateContentScoreResults, item.DuplicateContentHints);
        FillHints("Social", hints, hintStatistics.SocialScoreResults, item.SocialHints);
        FillHints("On Page", hints, hintStatistics.OnPageScoreResults, item.OnPageHints);
        FillHints("Security", hints, hintStatistics.SecurityScoreResults, item.SecurityHints);
        FillHints("Mobile Friendly", hints, hintStatistics.MobileFriendlyScoreResults, item.MobileFriendlyHints);
        FillHints("AMP", hints, hintStatistics.AmpScoreResults, item.AmpHints);
        FillHints("International", hints, hintStatistics.InternationalScoreResults, item.InternationalHints);
        FillHints("XML Sitemaps", hints, hintStatistics.XmlSitemapsScoreResults, item.XmlSitemapsHints);
        FillHints("Organic Search Traffic", hints, hintStatistics.TrafficScoreResults, item.TrafficHints);
    }

    /// <summary>
    /// Replaces any previous dictionary before adding, so the fixed keys below cannot collide.
    /// </summary>
    private void FillIsolatedUrls(HintStatistics hintStatistics)
    {
        IsolatedUrls = new Dictionary<string, int>(StringComparer.Ordinal);

        FillIsolatedUrls(hintStatistics, IsolatedUrls);
    }

    /// <summary>
    /// The internal overload lets another caller fill its own dictionary. That dictionary must not
    /// already contain these four keys, or Add throws.
    /// </summary>
    internal static void FillIsolatedUrls(HintStatistics hintStatistics, Dictionary<string, int> isolatedUrls)
    {
        isolatedUrls.Add("Isolated Via Canonical", hintStatistics.FoundViaCanonical);

        isolatedUrls.Add("Isolated Via Redirect", hintStatistics.FoundViaRedirect);

        isolatedUrls.Add("Isolated Via Noindex Follow", hintStatistics.FoundViaNoindexFollow);

        isolatedUrls.Add("Linked From Isolated", hintStatistics.LinkedFromIsolated);
    }

    /// <summary>
    /// Same fresh-dictionary pattern as FillIsolatedUrls.
    /// </summary>
    private void FillDuplicateContentByType(HintStatistics hintStatistics)
    {
        DuplicateContentByType = new Dictionary<string, int>(StringComparer.Ordinal);

        FillDuplicateContentByType(hintStatistics, DuplicateContentByType);
    }

    /// <summary>
    /// Maps HintStatistics counters to display labels. For example, UrlsWithDuplicateH1 is stored
    /// under "H1", and the path/query-order duplicates under "URL".
    /// </summary>
    internal static void FillDuplicateContentByType(HintStatistics hintStatistics, Dictionary<string, int> duplicateContentByType)
    {
        duplicateContentByType.Add("Similar", hintStatistics.NearDuplicate);

        duplicateContentByType.Add("Content", hintStatistics.UrlsWithDuplicateContent);

        duplicateContentByType.Add("Title", hintStatistics.UrlsWithDuplicateTitle);

        duplicateContentByType.Add("H1", hintStatistics.UrlsWithDuplicateH1);

        duplicateContentByType.Add("Meta Description", hintStatistics.UrlsWithDuplicateMetaDescription);

        duplicateContentByType.Add("URL", hintStatistics.DuplicateUrlsWithSamePathAndQueryStringInDifferentOrder);
    }

    /// <summary>
    /// Reads the latest saved performance score aggregate and splits it into Good, Needs
    /// Improvement and Poor URL counts. With no stored data it returns early and PerformanceScores
    /// stays null.
    /// </summary>
    private void FillPerformanceScrores(IProcessDatabaseSession processDatabaseSession)
    {
        var performanceScoreSerialized = processDatabaseSession.Query((connection, transaction) =>
        {
            var savedQuery = DatabaseSession.FetchLatestSavedQueryData(
                "Dalrotix.Core.WebsiteAuditor.Performance.Queries.PerformanceScoreAggregateQuery",
                connection,
                transaction);

            if (savedQuery == null || savedQuery.SerializedData.IsNullOrEmpty())
            {
                return null;
            }

            return savedQuery.SerializedData;
        });

        if (performanceScoreSerialized.IsNullOrEmpty())
        {
            return;
        }

        // The stored JSON must match PerformanceScoreData's shape. Deserialization errors are not
        // caught here and end Fill.
        var performanceScore = JsonHelper.Deserialize<PerformanceScoreAggregateQuery.PerformanceScoreData>(performanceScoreSerialized.AsMemory());

        PerformanceScores = new Dictionary<string, int>(StringComparer.Ordinal);

        PerformanceScores.Add("Good", performanceScore.GoodUrls);

        PerformanceScores.Add("Needs Improvement", performanceScore.NeedsImprovementUrls);

        PerformanceScores.Add("Poor", performanceScore.PoorUrls);
    }

    /// <summary>
    /// Adds three entries to the given dictionary. Importance and Types hold the counters of the
    /// results object. Hints holds at most ten filtered hints, ordered by URL count descending. A
    /// null results object returns before anything is added.
    /// </summary>
    private static void FillHints(string section, List<Hint> hints, HintScoreResults hintScoreResults, Dictionary<string, object> priorities)
    {
        if (hintScoreResults == default)
        {
            return;
        }

        var importancePriorities = new Dictionary<string, object>(StringComparer.Ordinal);
        importancePriorities.Add("Critical", hintScoreResults.Critical);
        importancePriorities.Add("High", hintScoreResults.High);
        importancePriorities.Add("Medium", hintScoreResults.Medium);
        importancePriorities.Add("Low", hintScoreResults.Low);
        priorities.Add("Importance", importancePriorities);

        var typePriorities = new Dictionary<string, object>(StringComparer.Ordinal);
        typePriorities.Add("Issues", hintScoreResults.Issues);
        typePriorities.Add("PotentialIssues", hintScoreResults.PotentialIssues);
        typePriorities.Add("Opportunities", hintScoreResults.Opportunities);
        typePriorities.Add("Diagnostics", hintScoreResults.Diagnostics);
        typePriorities.Add("Insights", hintScoreResults.Insights);
        typePriorities.Add("Passes", hintScoreResults.Passes);
        priorities.Add("Types", typePriorities);

        var historicalHints = new List<HistoricalHint>();

        // Hints with no affected URLs or with importance None never appear in any section.
        foreach (var hint in hints)
        {
            if (hint.Urls == 0 || hint.Importance == HintImportance.None)
            {
                continue;
            }

            // An empty section, used for the site-wide summary, skips both branches, so every
            // remaining hint qualifies.
            if (section.IsNotNullOrEmpty())
            {
                if (string.Equals(section, "SEO", StringComparison.Ordinal))
                {
                    // Only the SEO summary checks Display. Other sections include hidden hints as
                    // long as their section matches.
                    if (!hint.Display)
                    {
                        continue;
                    }

                    // The SEO summary accepts hints from the listed sections only. Any other
                    // section, such as Performance or Security, is skipped with continue.
                    switch (hint.Section)
                    {
                        case "Duplicate Content":
                        case "Social":
                        case "Links":
                        case "Internal URLs":
                        case "International":
                        case "Indexability":
                        case "XML Sitemaps":
                        case "Redirects":
                        case "AMP":
                        case "On Page":
                        case "Rendered":
                            break;
                        default:
                            continue;
                    }
                }
                else if (!string.Equals(hint.Section, section, StringComparison.Ordinal))
                {
                    // Exact, ordinal match, so the section strings in FillAllHints must equal the
                    // hint's Section text exactly.
                    continue;
                }
            }

            // Importance and type enum names pass through SplitCamelCase, so the stored values are
            // display strings, not enum values.
            historicalHints.Add(new HistoricalHint
            {
                Importance = hint.Importance.ToString().SplitCamelCase(),
                Title = hint.Title,
                Urls = hint.Urls,
                Type = hint.WarningType.ToString().SplitCamelCase()
            });
        }

        // OrderByDescending is a stable sort, so hints with equal URL counts keep their fetched
        // order. The stored value is a lazy sequence over the local list, evaluated when
        // enumerated. With 15 qualifying hints, the ten with the most URLs are kept.
        priorities.Add("Hints", historicalHints.OrderByDescending(h => h.Urls).Take(10));
    }

    /// <summary>
    /// Sums URL counts per depth over every item of the saved crawl status by depth data into
    /// eleven pre-seeded buckets. For example, one item with Urls [5, 3, 2] adds 5 to "0", 3 to "1"
    /// and 2 to "2", and leaves the other buckets at 0.
    /// </summary>
    private void FillCrawlDepth(IProcessDatabaseSession processDatabaseSession)
    {
        var crawlDepth = new Dictionary<string, int>(StringComparer.Ordinal);
        // Seeding all keys first keeps the output shape fixed and lets the loop use the indexer on
        // existing keys only.
        crawlDepth.Add("0", 0);
        crawlDepth.Add("1", 0);
        crawlDepth.Add("2", 0);
        crawlDepth.Add("3", 0);
        crawlDepth.Add("4", 0);
        crawlDepth.Add("5", 0);
        crawlDepth.Add("6", 0);
        crawlDepth.Add("7", 0);
        crawlDepth.Add("8", 0);
        crawlDepth.Add("9", 0);
        crawlDepth.Add("10+", 0);

        var serializedFetchStatusByDepth = processDatabaseSession.Query((connection, transaction) =>
        {
            var savedQuery = DatabaseSession.FetchLatestSavedQueryData(
                "Dalrotix.Core.WebsiteAuditor.Crawl.Queries.FetchInternalCrawlStatusByDepthAggregateQuery",
                connection,
                transaction);

            if (savedQuery == null || savedQuery.SerializedData.IsNullOrEmpty())
            {
                return null;
            }

            return savedQuery.SerializedData;
        });

        // No stored data still produces the eleven zero buckets rather than null.
        if (serializedFetchStatusByDepth.IsNullOrEmpty())
        {
            CrawlDepth = crawlDepth;
            return;
        }

        var fetchStatusByDepth = JsonHelper.Deserialize<List<FetchCrawlStatusByDepthAggregateQuery.CrawlStatusDepthItem>>(serializedFetchStatusByDepth.AsMemory());
        foreach (var statusDepthItem in fetchStatusByDepth)
        {
            // Keys.Count stays 11 because the loop only updates existing keys, so i runs from 0 to
            // 10.
            for (var i = 0; i < crawlDepth.Keys.Count; i++)
            {
                // Invariant culture keeps the keys "0" to "9" matching the seeded keys in any
                // locale. Index 10 maps to "10+".
                var key = i == 10 ? "10+" : i.ToString(CultureInfo.InvariantCulture);

                // The catch is per index, so a failure such as a null Urls list skips that bucket
                // for that item and the loop continues.
                try
                {
                    // Guards short lists. An item whose list has three entries contributes only to
                    // depths 0 to 2.
                    if (statusDepthItem.Urls.Count >= i + 1)
                    {
                        var count = crawlDepth[key];
                        count += statusDepthItem.Urls[i];
                        crawlDepth[key] = count;
                    }
                }
                catch
                {
                    // do not block the process if something bad happens
                }
            }
        }

        CrawlDepth = crawlDepth;
    }

    /// <summary>
    /// Generic reader for a single value stored by a saved query. It returns default(T), for
    /// example 0 for decimal, when nothing is stored, and lets deserialization errors propagate.
    /// </summary>
    private static T FillPropertyNameSavedQuery<T>(
        IProcessDatabaseSession processDatabaseSession,
        string queryName)
    {
        var serializedData = processDatabaseSession.Query((connection, transaction) =>
        {
            var savedQuery = DatabaseSession.FetchLatestSavedQueryData(queryName, connection, transaction);

            if (savedQuery == null || savedQuery.SerializedData.IsNullOrEmpty())
            {
                return null;
            }

            return savedQuery.SerializedData;
        });

        if (serializedData.IsNullOrEmpty())
        {
            return default;
        }

        return JsonHelper.Deserialize<T>(serializedData.AsMemory());
    }

    /// <summary>
    /// Takes the saved list in its stored order without sorting it here. It adds each URL not
    /// already present and stops after ten additions. Repeated URLs are skipped and do not count
    /// toward the ten.
    /// </summary>
    private void FillTopInternalLinkedPages(IProcessDatabaseSession processDatabaseSession)
    {
        var serializedTopInternalLinks = processDatabaseSession.Query((connection, transaction) =>
        {
            var savedQuery = DatabaseSession.FetchLatestSavedQueryData(
                "Dalrotix.Core.WebsiteAuditor.Links.Query.TopInternalLinkedPagesQuery",
                connection,
                transaction);

            if (savedQuery == null || savedQuery.SerializedData.IsNullOrEmpty())
            {
                return null;
            }

            return savedQuery.SerializedData;
        });

        if (serializedTopInternalLinks.IsNullOrEmpty())
        {
            return;
        }

        var topInternalLinks = JsonHelper.Deserialize<List<TopInternalLinkedPagesQuery.InternalLinkedPage>>(serializedTopInternalLinks.AsMemory());

        var count = 0;

        foreach (var linkedPage in topInternalLinks)
        {
            if (!TopLinkedUrls.ContainsKey(linkedPage.Url))
            {
                TopLinkedUrls.Add(linkedPage.Url, linkedPage.InternalFollowInlinkCount);

                count++;

                if (count == 10)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Turns saved name/count pairs into a dictionary. A positive Urls value wins over Count. For
    /// example, an item with Urls 7 and Count 12 stores 7, while Urls 0 and Count 12 stores 12. Two
    /// items with the same Name make Add throw.
    /// </summary>
    private static Dictionary<string, int> FetchDictionarySavedQuery(
        IProcessDatabaseSession processDatabaseSession,
        string queryName)
    {
        // Created before the read so an empty, never null, dictionary is returned when nothing is
        // stored.
        var result = new Dictionary<string, int>(StringComparer.Ordinal);

        var serializedStatusCodes = processDatabaseSession.Query((connection, transaction) =>
        {
            var savedQuery = DatabaseSession.FetchLatestSavedQueryData(queryName, connection, transaction);

            if (savedQuery == null || savedQuery.SerializedData.IsNullOrEmpty())
            {
                return null;
            }

            return savedQuery.SerializedData;
        });

        if (serializedStatusCodes.IsNullOrEmpty())
        {
            return result;
        }

        var propertyCount = JsonHelper.Deserialize<List<PropertyCountItem>>(serializedStatusCodes.AsMemory());

        foreach (var item in propertyCount)
        {
            if (item.Urls > 0)
            {
                result.Add(item.Name, item.Urls);
            }
            else
            {
                result.Add(item.Name, item.Count);
            }
        }

        return result;
    }

    /// <summary>
    /// Maps each chart series point's Name to its Y value. It returns an empty dictionary when
    /// nothing is stored, and repeated names make Add throw.
    /// </summary>
    private static Dictionary<string, decimal> FillChartSeriesSavedQuery(
        IProcessDatabaseSession processDatabaseSession,
        string queryName)
    {
        var result = new Dictionary<string, decimal>(StringComparer.Ordinal);

        var serializedChartSeries = processDatabaseSession.Query((connection, transaction) =>
        {
            var savedQuery = DatabaseSession.FetchLatestSavedQueryData(queryName, connection, transaction);

            if (savedQuery == null || savedQuery.SerializedData.IsNullOrEmpty())
            {
                return null;
            }

            return savedQuery.SerializedData;
        });

        if (serializedChartSeries.IsNullOrEmpty())
        {
            return result;
        }

        var chartSeries = JsonHelper.Deserialize<List<ChartSeriesData>>(serializedChartSeries.AsMemory());

        foreach (var item in chartSeries)
        {
            result.Add(item.Name, item.Y);
        }

        return result;
    }

    /// <summary>
    /// Runs a live aggregate query through the session instead of reading saved data. All three
    /// dictionaries are rebuilt from the one result.
    /// </summary>
    private void TagIdentification(IProcessDatabaseSession processDatabaseSession)
    {
        var data = processDatabaseSession.Query(new FetchTagIdentificationAggregateCountQuery());

        Header1Indentifcation = new Dictionary<string, int>(StringComparer.Ordinal);
        Header1Indentifcation.Add("Missing", data.Header1Missing);
        Header1Indentifcation.Add("More than one", data.Header1MoreThanOne);
        Header1Indentifcation.Add("Found", data.Header1One);

        MetaDescriptionIndentifcation = new Dictionary<string, int>(StringComparer.Ordinal);
        MetaDescriptionIndentifcation.Add("Missing", data.MetaDescriptionMissing);
        MetaDescriptionIndentifcation.Add("More than one", data.MetaDescriptionMoreThanOne);
        MetaDescriptionIndentifcation.Add("Found", data.MetaDescriptionOne);

        TitleIndentifcation = new Dictionary<string, int>(StringComparer.Ordinal);
        TitleIndentifcation.Add("Missing", data.TitleMissing);
        TitleIndentifcation.Add("More than one", data.TitleMoreThanOne);
        TitleIndentifcation.Add("Found", data.TitleOne);
    }

    /// <summary>
    /// Same pattern as TagIdentification, using the FetchTagLengthAggregateCount2Query result for
    /// the four length buckets of each tag.
    /// </summary>
    private void TagLengths(IProcessDatabaseSession processDatabaseSession)
    {
        var data = processDatabaseSession.Query(new FetchTagLengthAggregateCount2Query());

        Header1Length = new Dictionary<string, int>(StringComparer.Ordinal);
        Header1Length.Add("Empty", data.Header1Empty);
        Header1Length.Add("Good", data.Header1Good);
        Header1Length.Add("Short", data.Header1Short);
        Header1Length.Add("Long", data.Header1Long);

        MetaDescriptionLength = new Dictionary<string, int>(StringComparer.Ordinal);
        MetaDescriptionLength.Add("Empty", data.MetaDescriptionEmpty);
        MetaDescriptionLength.Add("Good", data.MetaDescriptionGood);
        MetaDescriptionLength.Add("Short", data.MetaDescriptionShort);
        MetaDescriptionLength.Add("Long", data.MetaDescriptionLong);

        TitleLength = new Dictionary<string, int>(StringComparer.Ordinal);
        TitleLength.Add("Empty", data.TitleEmpty);
        TitleLength.Add("Good", data.TitleGood);
        TitleLength.Add("Short", data.TitleShort);
        TitleLength.Add("Long", data.TitleLong);
    }

    /// <summary>
    /// One entry of the Hints list in a section summary. Importance and Type hold display strings
    /// produced by SplitCamelCase, not enum values.
    /// </summary>
    public sealed record HistoricalHint
    {
        [JsonPropertyName("urls")]
        public int Urls { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("importance")]
        public string Importance { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// Used as the ExportData type of the three identification dictionaries. Its members parallel
    /// the Missing, More than one and Found keys that TagIdentification writes.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<ContentIndentifcation>))]
    public enum ContentIndentifcation
    {
        Missing,

        MoreThanOne,

        Found,
    }

    /// <summary>
    /// Used as the ExportData type of the three length dictionaries. Its members parallel the
    /// Empty, Short, Good and Long keys that TagLengths writes.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<ContentLength>))]
    public enum ContentLength
    {
        Empty,

        Short,

        Good,

        Long,
    }
}
