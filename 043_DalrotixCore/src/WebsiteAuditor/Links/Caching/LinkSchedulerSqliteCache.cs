using System;
using System.Collections.Generic;
using System.Threading;
using Serilog;
using Dalrotix.WebsiteAuditor.Abstractions.Data;


namespace Dalrotix.Core.WebsiteAuditor.Links.Caching;

/// <summary>
/// On-disk tiered implementation of <see cref="ILinkScheduler"/>.
/// Drives two independent Bloom filters against <see cref="LinkStatsSqliteCache"/>:
/// - HrefHash Bloom for the href probe — bypassed once
///   the filter has accumulated &gt;= expectedItems additions, since the probe then carries
///   no new information.
/// - HtmlNodeHash Bloom for the per-row outcome probe —
///   the real dedup signal.
///
/// Why two: using a single Bloom for both probes would force the dedup probe to be
/// bypassed alongside the href probe once the href filter saturates. The two filters
/// answer different questions (href-in-links? vs link-row-duplicate?) and must be kept independent.
/// </summary>
public sealed class LinkSchedulerSqliteCache : ILinkScheduler
{
    private readonly ILogger _logger;
    private readonly LinkStatsSqliteCache _statsCache;
    private readonly SqliteBloomFilter _hrefHashBloom;
    private readonly SqliteBloomFilter _htmlNodeBloom;
    private readonly long _hrefBloomExpectedItems;

    // Make bypass state visible across threads
    private volatile bool _hrefBloomBypassed;
    private readonly bool _htmlNodeBloomBypassed;
    // Tracking state: number of distinct hrefs added since last load. Approximates
    // the Bloom's cardinality.
    private long _hrefBloomAdds;

    private bool _isDisposed;
    private int _disposeClaimed;

    public LinkSchedulerSqliteCache(
        ILogger logger,
        string dataDirectory,
        long websiteAuditCrawlId,
        long hrefBloomExpectedItems = 10_000_000,
        long htmlNodeBloomExpectedItems = 10_000_000,
        double bloomFalsePositiveRate = 0.001)
    {
        _logger = logger.ForContext(GetType());
        _hrefBloomExpectedItems = hrefBloomExpectedItems;

        // Initialise resources in local variables first. If any throws midway (DLL not found,
        // sqlite.dll corrupt, etc.), dispose whatever was successfully opened before
        // re-throwing.
        LinkStatsSqliteCache? statsCache = null;
        // Locals are used so that a constructor failure can dispose whatever was already opened.
        // The fields are assigned only after all three resources succeed.
        SqliteBloomFilter? hrefBloom = null;
        SqliteBloomFilter? htmlNodeBloom = null;

        try
        {
            statsCache = new LinkStatsSqliteCache(dataDirectory, batchSize: 10_000, cacheSizeMB: 20, logger);
            hrefBloom = new SqliteBloomFilter(
                System.IO.Path.Combine(dataDirectory, "bloom", "link_hrefhash_bloom.db"),
                hrefBloomExpectedItems,
                bloomFalsePositiveRate);
            htmlNodeBloom = new SqliteBloomFilter(
                System.IO.Path.Combine(dataDirectory, "bloom", "link_htmlnode_bloom.db"),
                htmlNodeBloomExpectedItems,
                bloomFalsePositiveRate);

            _logger.Information(
                "Initialized SQLite link scheduler at {Path} (hrefBloom: {HrefCount}/{HrefExpected}, htmlNodeBloom: {HtmlNodeCount}/{HtmlNodeExpected})",
                dataDirectory, hrefBloom.Count, hrefBloomExpectedItems, htmlNodeBloom.Count, htmlNodeBloomExpectedItems);

            _statsCache = statsCache;
            _hrefHashBloom = hrefBloom;
            _htmlNodeBloom = htmlNodeBloom;

            // If we resumed a crawl with already >= threshold URLs persisted (hrefBloom) and
            // >= htmlNode rows (htmlNodeBloom), bypass the corresponding probe from the start
            // rather than burning cycles on the bit-test path that always says "present".
            _hrefBloomBypassed = hrefBloom.Count >= hrefBloomExpectedItems;
            // This flag is readonly, so the node filter is bypassed only if it was already full
            // when the scheduler was created, never partway through a run.
            _htmlNodeBloomBypassed = htmlNodeBloom.Count >= htmlNodeBloomExpectedItems;
            _hrefBloomAdds = hrefBloom.Count;
        }
        catch
        {
            foreach (IDisposable d in new IDisposable?[] { htmlNodeBloom, hrefBloom, statsCache })
            {
                try { d?.Dispose(); }
                catch (Exception disposeEx)
                {
                    _logger.Warning(disposeEx,
                        "Failed to dispose a partially initialized resource in {Directory}", dataDirectory);
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Same acceptance rules as the in-memory scheduler. Stats are recorded for every valid link,
    /// and the return value reports whether the node hash is new.
    /// </summary>
    public bool AddIfNew(Link link, bool isHrefOnParentUrlMultipleTimes)
    {
        if (_isDisposed)
        {
            return false;
        }

        if (link.HtmlNodeUrlTextHash is null or 0 ||
            link.HrefHash == link.ParentUrlHash ||
            link.HrefHash == 0)
        {
            return false;
        }

        try
        {
            // Pre-add the href; cheap, idempotent. Once >= threshold hrefs have been added since
            // last load, the probe carries no info (everything looks present) — flip the bypass
            // flag so the bit-test and the add are both skipped from then on.
            //
            // hrefBloomAdds is incremented optimistically without holding any lock — under heavy
            // concurrency the counter is approximate and the threshold check just changes by a tiny amount.
            // Once flipped true, the flag stays true for the lifetime of the scheduler; on a fresh
            // load _hrefBloomAdds is reset from the filter's count and the threshold check restarts.
            if (!_hrefBloomBypassed && !_hrefHashBloom.Contains(link.HrefHash))
            {
                _hrefHashBloom.Add(link.HrefHash);
                // The counter is read and compared without a lock, so several threads may pass the
                // threshold together. That only sets the flag more than once.
                if (Interlocked.Increment(ref _hrefBloomAdds) >= _hrefBloomExpectedItems)
                {
                    _hrefBloomBypassed = true;
                }
            }

            // _htmlNodeBloom is the dedup filter — not affected by the above.

            // Build directional stats from the link's IsNofollow flag
            var isFollow = link.IsNofollow is null or false;
            var followInlinkIncrement = isFollow ? 1 : 0;
            var nofollowInlinkIncrement = isFollow ? 0 : 1;

            // Each link adds a delta of 1 or 0 per counter, and the cache accumulates these per
            // HrefHash. IncomingLinksAreMixOfFollowAndNofollow is never set here.
            var stats = new LinkStatsStruct
            {
                HrefHash = link.HrefHash,
                InternalInlinkCount = 1,
                JavaScriptLinkCount = link.IsJavaScript != JavaScriptLinkStatus.No ? 1 : 0,
                InternalFollowInlinkCount = followInlinkIncrement,
                InternalNofollowInlinkCount = nofollowInlinkIncrement,
                InternalFollowContentInlinkCount = isFollow && link.Location == LinkLocation.Content ? 1 : 0,
                InternalNofollowContentInlinkCount = !isFollow && link.Location == LinkLocation.Content ? 1 : 0,
                FollowInlinksWithNonDescriptiveText = isFollow && link.NonDescriptiveText == true ? 1 : 0,
                InternalInlinkUrlCount = isHrefOnParentUrlMultipleTimes ? 0 : 1
            };
            if (!isHrefOnParentUrlMultipleTimes)
            {
                if (isFollow)
                {
                    stats.InternalFollowedInlinkUrlCount = 1;
                }
                else
                {
                    stats.InternalNofollowedInlinkUrlCount = 1;
                }
            }

            // Always call AddStats — dedup is handled by TryAddHtmlNodeHash below.
            _statsCache.AddStats(stats);

            // Passing null makes the cache skip the filter probe once that filter has been
            // bypassed.
            return _statsCache.TryAddHtmlNodeHash(link.HtmlNodeUrlTextHash.Value, _htmlNodeBloomBypassed ? null : _htmlNodeBloom);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to add link {Url}", link.Href);
        }

        return false;
    }

    /// <summary>
    /// Returns how many links have a new node hash and sets Insert on each valid link. The flag
    /// array must match links index for index, and links that fail the filter keep their current
    /// Insert value.
    /// </summary>
    public int AddIfNewBatch(
        IReadOnlyList<Link> links,
        IReadOnlyList<bool> isHrefOnParentUrlMultipleTimes)
    {
        if (_isDisposed || links.Count == 0)
        {
            return 0;
        }

        // Phase 1 — filter + build stats + apply hrefHash bloom.
        // Per-link filter rules mirror AddIfNew exactly.
        var htmlNodeHashes = new List<long>(links.Count);
        var indices = new List<int>(links.Count);
        var statsList = new List<LinkStatsStruct>(links.Count);

        for (var i = 0; i < links.Count; i++)
        {
            var link = links[i];
            if (link.HtmlNodeUrlTextHash is null or 0 ||
                link.HrefHash == link.ParentUrlHash ||
                link.HrefHash == 0)
            {
                continue;
            }

            // Pre-add href and check the href-bloom bypass — same logic as AddIfNew.
            // Once >= threshold hrefs have been added, the probe carries no info and is skipped.
            // Once set, the bypass flag stays true; see note in AddIfNew.
            if (!_hrefBloomBypassed && !_hrefHashBloom.Contains(link.HrefHash))
            {
                _hrefHashBloom.Add(link.HrefHash);
                if (Interlocked.Increment(ref _hrefBloomAdds) >= _hrefBloomExpectedItems)
                {
                    _hrefBloomBypassed = true;
                }
            }

            // _htmlNodeBloom is the dedup filter — not affected by the above.

            var isFollow = link.IsNofollow is null or false;
            var stats = new LinkStatsStruct
            {
                HrefHash = link.HrefHash,
                InternalInlinkCount = 1,
                JavaScriptLinkCount = link.IsJavaScript != JavaScriptLinkStatus.No ? 1 : 0,
                InternalFollowInlinkCount = isFollow ? 1 : 0,
                InternalNofollowInlinkCount = isFollow ? 0 : 1,
                InternalFollowContentInlinkCount = isFollow && link.Location == LinkLocation.Content ? 1 : 0,
                InternalNofollowContentInlinkCount = !isFollow && link.Location == LinkLocation.Content ? 1 : 0,
                FollowInlinksWithNonDescriptiveText = isFollow && link.NonDescriptiveText == true ? 1 : 0,
                InternalInlinkUrlCount = isHrefOnParentUrlMultipleTimes[i] ? 0 : 1
            };
            if (!isHrefOnParentUrlMultipleTimes[i])
            {
                if (isFollow)
                {
                    stats.InternalFollowedInlinkUrlCount = 1;
                }
                else
                {
                    stats.InternalNofollowedInlinkUrlCount = 1;
                }
            }

            statsList.Add(stats);
            // indices maps each kept entry back to its position in links, because skipped links
            // leave gaps.
            htmlNodeHashes.Add(link.HtmlNodeUrlTextHash.Value);
            indices.Add(i);
        }

        // Phase 1.5 — buffer all LinkStats accumulations before phase 2.
        foreach (var s in statsList)
        {
            _statsCache.AddStats(s);
        }

        // Phase 2 — single batched probe.
        var newHashes = _statsCache.TryAddHtmlNodeHashBatch(
            htmlNodeHashes.ToArray(),
            _htmlNodeBloomBypassed ? null : _htmlNodeBloom);
        // A node hash that occurs twice within one batch gets Insert on both links if the cache
        // reports it as new.
        var newSet = new HashSet<long>(newHashes);

        // Phase 3 — apply Insert flags and count.
        var insertedCount = 0;
        for (var k = 0; k < htmlNodeHashes.Count; k++)
        {
            var link = links[indices[k]];
            if (newSet.Contains(htmlNodeHashes[k]))
            {
                link.Insert = true;
                insertedCount++;
            }
            else
            {
                link.Insert = false;
            }
        }

        return insertedCount;
    }

    public IEnumerable<LinkStats> GetNewLinksFound()
    {
        return [];
    }

    public void Fill(IProcessDatabaseSession processDatabaseSession)
    {
        // Intentionally a no-op: the persistent SQLite cache survives across runs, so we don't
        // need to preload the HashSets the memory scheduler fills. Present for interface
        // compatibility only.
        return;
    }

    /// <summary>
    /// Releases all resources held by this scheduler — saves the Bloom filters, flushes
    /// pending writes to SQLite and closes connections. Safe to call multiple
    /// times; subsequent calls are no-ops.
    /// </summary>
    public void Dispose()
    {
        // Interlocked.Exchange lets only the first caller run the disposal, even when calls race.
        // Later calls return at once.
        if (Interlocked.Exchange(ref _disposeClaimed, 1) == 1)
        {
            return;
        }

        // Setting this before the disposals makes new AddIfNew calls return false. A call already
        // in progress can still touch the disposed resources.
        _isDisposed = true;
        _logger.Information("Disposing — saving Bloom filters and flushing");

        _hrefHashBloom.Dispose();
        _htmlNodeBloom.Dispose();
        _statsCache.Dispose();
    }
}
