/*
 * Tests how HintsClient's shared hint list and per-crawl cache feed UrlHintsService and the
 * predicate matcher. Each test makes crawls with large random ids, so their cache entries are
 * unlikely to meet other crawls' entries. Each finally block removes what the test added: the
 * extra hint from the static list and every crawl's cache.
 */
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Analysis;
using Dalrotix.Core.Hints.Urls;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.Hints;

/// <summary>
/// The loading rules the embedded hint definitions (Dalrotix.Core.Hints.Json.*) meet in HintsClient:
/// a hint's bit and count come from HintIndexMapping, and LoadCache sets the title, meta description
/// and h1 length predicates from each crawl's own settings. The static hint list is shared, so the
/// class runs apart from the parallel tests.
/// </summary>
[Collection(Dalrotix.Tests.Start.SingleInstanceCollection.Name)]
public sealed class HintDefinitionsLoadingTests
{
    private static WebsiteAuditCrawl Crawl(WebsiteAuditCrawlSettings settings) =>
        new() { Id = Random.Shared.NextInt64(1_000_000_000, long.MaxValue), Settings = settings, HintStatistics = new HintStatistics() };

    [Fact]
    public void A_hint_left_out_of_the_index_mapping_gets_no_index_and_is_not_counted()
    {
        // The unmapped hint reuses the InternalUrls predicates, so it has the same conditions and
        // only the missing mapping can keep it out of the count.
        var internalUrls = HintsClient.Hints.Single(h => h.Id == "InternalUrls");
        // OrphanedCanonicalUrl has a statistic but no entry in HintIndexMapping.
        var unmapped = new Hint { Id = "OrphanedCanonicalUrl", Type = HintType.Hint, Section = "Links", Title = "Unmapped", Predicates = internalUrls.Predicates };
        // The hint is added before Initialize runs so that indexing sees it, and the finally block
        // removes it so other tests see the list unchanged.
        HintsClient.Hints.Add(unmapped);
        var crawl = Crawl(new WebsiteAuditCrawlSettings());
        try
        {
            // Initialize gives each listed hint its HintIndex from HintIndexMapping; a hint
            // without a mapping keeps a null index.
            HintIndexManager.Initialize(Logger.None);
            Assert.Equal(HintIndexMapping.GetIndex("InternalUrls"), internalUrls.HintIndex);
            Assert.Null(unmapped.HintIndex);

            var service = new UrlHintsService(crawl, null, Logger.None);
            // The returned bits mark the URL's triggered hints by HintIndex, and an internal URL
            // sets the InternalUrls bit.
            var bits = service.SetUrlHints(new UrlResource { Url = "http://127.0.0.1/", UrlType = UrlType.Internal }).ToArray();

            Assert.True(UrlHintsService.IsHintSet(bits, internalUrls.HintIndex!.Value));
            var statistics = service.BuildAuditHintStatistics();
            // The URL counts once under InternalUrls, while OrphanedCanonicalUrl stays 0 even
            // though its predicates are the same.
            Assert.Equal((1, 0), (statistics.InternalUrls, statistics.OrphanedCanonicalUrl));
        }
        finally
        {
            HintsClient.Hints.Remove(unmapped);
            HintsClient.DeleteCache(crawl);
        }
    }

    [Fact]
    public void LoadCache_sets_the_length_predicates_from_each_crawls_thresholds()
    {
        // Two crawls with different thresholds; every expected value below is derived from them.
        var strict = Crawl(new WebsiteAuditCrawlSettings { TitleTooShort = 30, TitleTooLong = 60, MetaDescriptionTooShort = 100, MetaDescriptionTooLong = 150, Header1TooShort = 2, Header1TooLong = 8 });
        var loose = Crawl(new WebsiteAuditCrawlSettings { TitleTooShort = 40, TitleTooLong = 70, MetaDescriptionTooShort = 120, MetaDescriptionTooLong = 170, Header1TooShort = 4, Header1TooLong = 12 });
        try
        {
            // Both crawls are cached before either is read: each keeps its own thresholds.
            HintsClient.LoadCache(strict, null);
            HintsClient.LoadCache(loose, null);

            (string Id, string Field, object Strict, object Loose)[] expected =
            [
                ("TitleTooShort", "TitleLength", "1-29", "1-39"),
                ("TitleTooLong", "TitleLength", 60, 70),
                ("TitleLengthGood", "TitleLength", "30-60", "40-70"),
                ("MetaDescriptionTooShort", "MetaDescriptionLength", "1-99", "1-119"),
                ("MetaDescriptionTooLong", "MetaDescriptionLength", 150, 170),
                ("MetaDescriptionLengthGood", "MetaDescriptionLength", "100-150", "120-170"),
                ("Header1TooShort", "Header1WordCount", "1-1", "1-3"),
                ("Header1TooLong", "Header1WordCount", 8, 12),
                ("Header1LengthGood", "Header1WordCount", "2-8", "4-12"),
            ];
            // Worked derivation: TooShort becomes 1 to threshold minus one (30 gives "1-29"),
            // TooLong keeps the number (60), and LengthGood spans both thresholds ("30-60");
            // Header1 counts words, so 2 gives "1-1".
            foreach (var (id, field, strictValue, looseValue) in expected)
            {
                // FetchAll by crawl id returns that crawl's cached hints; the first predicate on
                // the field holds the threshold, either a range string or an int.
                Assert.Equal(strictValue, HintsClient.FetchAll(strict.Id).Single(h => h.Id == id).Predicates.First(p => p.Field == field).Value);
                Assert.Equal(looseValue, HintsClient.FetchAll(loose.Id).Single(h => h.Id == id).Predicates.First(p => p.Field == field).Value);
            }

            // A 65-character title is too long for the first crawl only.
            var page = new UrlResource { UrlType = UrlType.Internal, CrawlStatus = Dalrotix.Core.Crawler.CrawlStatus.Success, ContentType = Dalrotix.Core.Http.ContentType.HTML, TitleLength = 65 };
            // 65 is above the strict crawl's 60 but not the loose crawl's 70.
            Assert.True(PredicateMatcherOptimized.IsTriggered(page, HintsClient.FetchAll(strict.Id).Single(h => h.Id == "TitleTooLong").Predicates));
            Assert.False(PredicateMatcherOptimized.IsTriggered(page, HintsClient.FetchAll(loose.Id).Single(h => h.Id == "TitleTooLong").Predicates));
        }
        finally
        {
            // Both caches are dropped so that the random-id crawls leave nothing behind in
            // HintsClient.
            HintsClient.DeleteCache(strict);
            HintsClient.DeleteCache(loose);
        }
    }
}
