/*
 * Derives crawl, indexability and canonical statuses for each sitemap entry from the crawled
 * UrlResource table and rolls them up into per-sitemap counts. Execute reads XmlSitemapUrl in
 * grouped batches of 50000 and looks up UrlResource rows 250 hashes at a time. It copies the
 * statuses onto each entry and tallies them into _sitemapStats, keyed by SitemapUrlHash. After
 * each batch the entries are written back. Once every batch is done, tallied sitemaps found in
 * GoogleSearchConsoleSitemap are flagged, the tallies go to XmlSitemap, and URLs listed more than
 * once are marked in UrlResource.
 */
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Text.Json.Serialization;
using static Dalrotix.Core.WebsiteAuditor.Sitemaps.Commands.UpdateSitemapUrlStatusesCommand;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Commands;

public class UpdateSitemapUrlStatusesCommand : ProcessDatabaseCommand
{
    private long _websiteAuditCrawlId;
    /// <summary>
    /// Tallies keyed by SitemapUrlHash, filled by Execute and readable afterwards; nothing clears
    /// it, so a second Execute on the same instance adds onto the earlier counts.
    /// </summary>
    public IDictionary<long, SitemapStats> _sitemapStats { get; }
    

    public UpdateSitemapUrlStatusesCommand(long websiteAuditCrawlId, Action<string, int, int, int> message, CancellationToken cancellationToken) : base(message, cancellationToken)
    {
        _websiteAuditCrawlId = websiteAuditCrawlId;
        _sitemapStats = new ConcurrentDictionary<long, SitemapStats>();
    }

    public override void Execute(IDatabaseSession databaseSession)
    {
        // The progress total counts every XmlSitemapUrl row, while count below advances once per
        // grouped UrlHash and SitemapUrlHash pair, so the final count is lower than this total
        // whenever a pair repeats.
        var sitemapUrlsCount = ExecuteScalar<int>(databaseSession, "SELECT COUNT(0) FROM XmlSitemapUrl", null);
        // With an empty table nothing is read, no message is sent and neither XmlSitemap nor
        // UrlResource is updated.
        if (sitemapUrlsCount == 0)
        {
            return;
        }

        var count = 0;
        SendMessage("Analysing sitemap URLs", count, sitemapUrlsCount);

        var i = 1;
        // Reads 50000 distinct UrlHash and SitemapUrlHash rows per batch; batch i starts at (i - 1) * 50000, so batch
        // 3 uses OFFSET 100000.
        while (true)
        {
            // The first batch runs with no OFFSET clause at all.
            var offset = string.Empty;
            if (i > 1)
            {
                var index = (i - 1) * 50000;
                offset = $"OFFSET {index}";
            }
            
            // GROUP BY UrlHash, SitemapUrlHash keeps one row per URL and sitemap pair, so a URL
            // listed in several sitemaps is counted against each of them.
            var sitemapUrls = Query<XmlSitemapUrl>(databaseSession, @"SELECT *
                                                                          FROM XmlSitemapUrl
                                                                          GROUP BY UrlHash, SitemapUrlHash
                                                                          ORDER BY Id
                                                                          LIMIT 50000
                                                                          " + offset, null).ToList();

            if (!sitemapUrls.HasItems())
            {
                break;
            }

            // i advances only after a non-empty batch, so the loop ends on the first batch that
            // returns no rows.
            i++;

            var x = 0;
            while (true)
            {
                // Pages of 250 keep each UrlResource lookup to 250 hashes; Dapper expands the IN
                // @UrlHashes list into one parameter per hash. A full batch of 50000 gives 200
                // pages, and page x = 3 skips the first 750 entries.
                var take = 250;
                var sitemapUrlsPage = sitemapUrls.Skip(take * x).Take(take).ToList();
                if (!sitemapUrlsPage.HasItems())
                {
                    break;
                }

                var urlHashes = sitemapUrlsPage.Select(u => u.UrlHash);

                var urlResources = Query<XmlSitemapUrlResource>(databaseSession, "SELECT UrlHash, CrawlStatus, IndexableStatus, CanonicalStatus FROM UrlResource WHERE UrlHash IN @UrlHashes",
                        new { UrlHashes = urlHashes }).ToList();

                foreach (var sitemapUrl in sitemapUrlsPage)
                {

                    ThrowIfCancellationRequested();

                    // count rises before the UrlResource check, so entries with no crawled
                    // resource still advance progress but add to no tally and keep the statuses
                    // they were read with.
                    count++;

                    var urlResource = urlResources.FirstOrDefault(u => u.UrlHash == sitemapUrl.UrlHash);
                    if (urlResource is null)
                    {
                        continue;
                    }

                    sitemapUrl.CrawlStatus = urlResource.CrawlStatus;
                    sitemapUrl.IndexableStatus = urlResource.IndexableStatus;
                    sitemapUrl.CanonicalStatus = urlResource.CanonicalStatus;

                    // Only entries with a matching UrlResource create a stats record, so a sitemap
                    // none of whose URLs were crawled gets no XmlSitemap update.
                    if (!_sitemapStats.ContainsKey(sitemapUrl.SitemapUrlHash))
                        _sitemapStats.Add(sitemapUrl.SitemapUrlHash, new SitemapStats { SitemapUrlHash = sitemapUrl.SitemapUrlHash });

                    var sitemap = _sitemapStats[sitemapUrl.SitemapUrlHash];

                    // A resource with no crawl status is counted as broken; a status other than
                    // the five checked here adds to no counter.
                    if (sitemapUrl.CrawlStatus.HasValue)
                    {
                        // UrlCount holds only URLs crawled with Success, not every URL the sitemap
                        // lists.
                        if (sitemapUrl.CrawlStatus == CrawlStatus.Success)
                            sitemap.UrlCount++;
                        else if (sitemapUrl.CrawlStatus == CrawlStatus.Redirect)
                            sitemap.Redirected++;
                        else if (sitemapUrl.CrawlStatus == CrawlStatus.NotFound || sitemapUrl.CrawlStatus == CrawlStatus.Error || sitemapUrl.CrawlStatus == CrawlStatus.Forbidden)
                            sitemap.Broken++;
                    }
                    else
                        sitemap.Broken++;

                    // Indexability counters are independent of the crawl counters above, so one
                    // URL can add to both, for example Redirected and Noindexed; a null or
                    // unlisted status adds nothing.
                    if (sitemapUrl.IndexableStatus.HasValue)
                        if (sitemapUrl.IndexableStatus == Indexability.IndexableStatus.Disallowed)
                            sitemap.Disallowed++;
                        else if (sitemapUrl.IndexableStatus == Indexability.IndexableStatus.Canonicalized
                                 || sitemapUrl.IndexableStatus == Indexability.IndexableStatus.CanonicalizedNofollow)
                            sitemap.Canonicalized++;
                        else if (sitemapUrl.IndexableStatus == Indexability.IndexableStatus.Noindex
                                 || sitemapUrl.IndexableStatus == Indexability.IndexableStatus.NoindexNofollow
                                 || sitemapUrl.IndexableStatus == Indexability.IndexableStatus.CanonicalizedNoindex
                                 || sitemapUrl.IndexableStatus == Indexability.IndexableStatus.CanonicalizedNoindexNofollow)
                            sitemap.Noindexed++;

                    // Progress is reported on every thousandth entry, for example at 1000 and
                    // 2000.
                    if (count > 0 && count % 1000 == 0)
                        SendMessage($"Analysed sitemap URLs for {count} URLs", count, sitemapUrlsCount);
                }

                x++;
            }

            // Update individual sitemap url status
            Execute(databaseSession, @"UPDATE XmlSitemapUrl SET
                                             IndexableStatus = @IndexableStatus,
                                             CrawlStatus = @CrawlStatus,
                                             CanonicalStatus = @CanonicalStatus
                                             WHERE UrlHash = @UrlHash", sitemapUrls);
        }
        
        var googleSearchConsoleSitemaps = Query<GoogleSearchConsoleSitemap>(databaseSession,@"SELECT * FROM GoogleSearchConsoleSitemap", null);
            
        foreach (var gscSitemap in googleSearchConsoleSitemaps)
        {
            // Each Search Console path is hashed with UriHash (second argument false) and matched
            // against the tally keys; a path with no tallied sitemap is ignored.
            var sitemapUrlHash = Dalrotix.Common.Uris.UriHelper.UriHash(gscSitemap.Path, false);
            if (_sitemapStats.ContainsKey(sitemapUrlHash))
                _sitemapStats[sitemapUrlHash].FoundInGoogleSearchConsole = true;
        }

        SendMessage("Updating Sitemap statistics", count, sitemapUrlsCount);

        // Dapper runs the UPDATE below once per SitemapStats element, binding its properties by
        // name; Relative and Malformed are not part of that statement.
        var data = _sitemapStats.Values;

        Execute(databaseSession, @"UPDATE XmlSitemap SET
                                             UrlCount = @UrlCount,
                                             Broken = @Broken,
                                             Disallowed = @Disallowed,
                                             Redirected = @Redirected,
                                             Noindexed = @Noindexed,
                                             Canonicalized = @Canonicalized,
                                             FoundInGoogleSearchConsole = @FoundInGoogleSearchConsole
                                             WHERE SitemapUrlHash = @SitemapUrlHash", data);

        // Update UrlResource to reflect the fact that it's included in a sitemap more than once
        Execute(databaseSession, @"UPDATE UrlResource SET FoundInMulitpleSitemaps = 1 WHERE UrlHash IN 
                (SELECT UrlHash FROM XmlSitemapUrl GROUP BY UrlHash HAVING COUNT(0) > 1)", null);

        SendMessage($"Completed analysing sitemap URLs for {sitemapUrlsCount} URLs", count, sitemapUrlsCount);
    }

    /// <summary>
    /// Projection of the UrlResource status columns, matched to sitemap entries by UrlHash; each
    /// status is nullable, and a null crawl status is tallied as broken.
    /// </summary>
    public class XmlSitemapUrlResource
    {
        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }

        public IndexableStatus? IndexableStatus { get; set; }

        public CrawlStatus? CrawlStatus { get; set; }

        public CanonicalStatus? CanonicalStatus { get; set; }
    }

    /// <summary>
    /// Per-sitemap counters accumulated by Execute and written to the XmlSitemap row whose
    /// SitemapUrlHash matches.
    /// </summary>
    public class SitemapStats
    {
        [JsonConverter(typeof(LongToStringConverter))]
        public long SitemapUrlHash { get; set; }
        public int UrlCount { get; set; }
        public int Broken { get; set; }
        public int Disallowed { get; set; }
        public int Redirected { get; set; }
        public int Noindexed { get; set; }
        public int Relative { get; set; }
        public int Malformed { get; set; }        
        public int Canonicalized { get; set; }
        public bool FoundInGoogleSearchConsole { get; set; }
    }
}
