/*
 * Keeps in-memory inlink statistics per link target and sets of already-seen link hashes, so a
 * crawl can tell whether a discovered anchor is new and report which target stats changed. Fill
 * preloads all of these from the LinkStats and Link tables of an existing database. AddIfNew then
 * updates counters under a shared lock. GetNewLinksFound returns every entry touched since the
 * previous call and clears its Updated flag. While that call runs, the _fetching flag makes
 * AddIfNew spin, so a report is taken without new writes slipping in.
 */
using Dalrotix.Json.Convertors;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Serilog;
using Dalrotix.Common.Hashing;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching;

public sealed partial class LinkSchedulerInMemory : ILinkScheduler, IDisposable
{
    /// <summary>
    /// Page size for the rowid-ranged preload queries in Fill.
    /// </summary>
    private const int preLoadCount = 100000;

    private readonly ILogger _logger;
    private readonly Lock _locker = new();
    /// <summary>
    /// Read by AddIfNew outside the lock as a spin condition; set only by GetNewLinksFound.
    /// </summary>
    private bool _fetching;

    /// <summary>
    /// Keyed by HrefHash, so every link to the same target accumulates into one LinkStats object.
    /// </summary>
    private readonly Dictionary<long, LinkStats> _processedLinks = [];
    private readonly HashSet<long> _processedFollowedLinkUrls = [];
    private readonly HashSet<long> _processedNoFollowedLinkUrls = [];
    private readonly HashSet<long> _processedLinkUrls = [];
    /// <summary>
    /// Anchor hashes already seen; membership here decides what AddIfNew returns.
    /// </summary>
    private readonly HashSet<long> _processedAnchors = [];

    private LinkSchedulerInMemory() { }

    internal LinkSchedulerInMemory(ILogger logger)
    {
        // Tags log entries with the concrete type of this instance.
        _logger = logger.ForContext(GetType());
    }

    public IEnumerable<LinkStats> GetNewLinksFound()
    {
        try
        {
            _fetching = true;
            lock (_locker)
            {
                // The array holds the same LinkStats objects that stay in the dictionary, so later
                // AddIfNew calls keep mutating what was returned.
                var newValues = _processedLinks.Values.Where(l => l.Updated).ToArray();
                foreach (var item in newValues)
                {
                    // Clearing the flag here means each change is reported once, until AddIfNew
                    // sets it again.
                    item.Updated = false;
                }
                return newValues;
            }
        }
        catch
        {
            // Any failure yields an empty report rather than propagating.
            return [];
        }
        finally
        {
            _fetching = false;
        }
    }

    public void Fill(IProcessDatabaseSession processDatabaseSession)
    {
        processDatabaseSession.Query((connection, _) =>
        {
            // Pages by rowid ranges. For example, with rowids 1..250000 the queries start at 1,
            // 100001 and 200001, and the one at 300001 returns nothing and ends the loop.
            var i = 1;
            while (true)
            {
                var records = connection.Query<LinkStats>(
                        $"SELECT * FROM LinkStats WHERE rowid >= {i} LIMIT {preLoadCount}",
                        buffered: true)
                    .AsList();

                if (records.Count == 0)
                {
                    break;
                }

                foreach (var r in records)
                {
                    // TryAdd keeps the first record for a HrefHash and ignores later duplicates.
                    _processedLinks.TryAdd(r.HrefHash, r);
                }

                i += preLoadCount;
            }

            i = 1;
            while (true)
            {
                var records = connection.Query<LinkDto>(
                        $"SELECT HtmlNodeUrlTextHash, ParentUrlHash, HrefHash, IsNofollow FROM Link WHERE rowid >= {i} LIMIT {preLoadCount}",
                        buffered: true)
                    .AsList();

                if (records.Count == 0)
                {
                    break;
                }

                foreach (var r in records)
                {
                    _processedAnchors.Add(r.HtmlNodeUrlTextHash);
                    // In-memory keys for the follow/nofollow sets are the target and parent hashes
                    // combined.
                    var joined = StringHasher.JoinHashes(r.HrefHash, r.ParentUrlHash);
                    _processedLinkUrls.Add(joined);
                    if (!r.IsNofollow)
                    {
                        _processedFollowedLinkUrls.Add(joined);
                    }
                    // Exactly one of this and the check above applies, so each row lands in one of
                    // the two sets.
                    if (r.IsNofollow)
                    {
                        _processedNoFollowedLinkUrls.Add(joined);
                    }
                }

                i += preLoadCount;
            }

            return true;
        });
    }

    /// <summary>
    /// Adds each link with the flag at the same index; returns how many were new.
    /// </summary>
    public int AddIfNewBatch(IReadOnlyList<Link> links, IReadOnlyList<bool> isHrefOnParentUrlMultipleTimes)
    {
        var added = 0;
        for (var i = 0; i < links.Count; i++)
        {
            if (AddIfNew(links[i], isHrefOnParentUrlMultipleTimes[i]))
            {
                added++;
            }
        }

        return added;
    }

    public bool AddIfNew(Link link, bool isHrefOnParentUrlMultipleTimes)
    {
        // Read before validation, so a null hash becomes 0 here and is then rejected below.
        var htmlNodeHash = link.HtmlNodeUrlTextHash.GetValueOrDefault();

        // wait if still fetching -- essentially means we are waiting until reporting is complete
        while (_fetching)
        {
            // Blocks this thread in 10 ms steps until GetNewLinksFound finishes.
            Task.Delay(10).Wait();
        }

        // Drop links that are not valid
        if (link.HtmlNodeUrlTextHash == null ||
            link.HtmlNodeUrlTextHash == 0 ||
            link.HrefHash == link.ParentUrlHash ||
            link.HrefHash == 0)
        {
            return false;
        }

        lock (_locker)
        {
            try
            {
                // A null IsNofollow counts as follow.
                var isFollow = link.IsNofollow is null or false;
                var iFollowInlinkCounter = isFollow ? 1 : 0;
                var iNofollowInlinkCounter = !isFollow ? 1 : 0;
                // For example, a follow link in content gives counters 1, 0, 1, 0 for follow,
                // nofollow, follow-content and nofollow-content.
                var followContentInlinkCounter = isFollow && (link.Location == LinkLocation.Content) ? 1 : 0;
                var nofollowContentInlinkCounter = !isFollow && (link.Location == LinkLocation.Content) ? 1 : 0;

                var joinedUrlHash = htmlNodeHash;
                _processedLinkUrls.Add(joinedUrlHash);

                var javaScriptLinkIncrement = link.IsJavaScript != JavaScriptLinkStatus.No ? 1 : 0;

                if (_processedLinks.TryGetValue(link.HrefHash, out var value))
                {
                    value.HrefHash = link.HrefHash;
                    value.InternalInlinkCount++;
                    value.InternalFollowInlinkCount += iFollowInlinkCounter;

                    // Per-URL counts only grow when this parent links to the target once. The raw
                    // inlink counts above and below grow for every occurrence.
                    if (!isHrefOnParentUrlMultipleTimes)
                    {
                        if (isFollow)
                        {
                            value.InternalFollowedInlinkUrlCount++;
                            _processedFollowedLinkUrls.Add(joinedUrlHash);
                        }
                        else
                        {
                            value.InternalNofollowedInlinkUrlCount++;
                            _processedNoFollowedLinkUrls.Add(joinedUrlHash);
                        }
                        value.InternalInlinkUrlCount++;
                    }

                    value.InternalNofollowInlinkCount += iNofollowInlinkCounter;
                    value.InternalFollowContentInlinkCount += followContentInlinkCounter;
                    value.InternalNofollowContentInlinkCount += nofollowContentInlinkCounter;

                    // Set from the running totals, so the flag turns on once both kinds have arrived.
                    value.IncomingLinksAreMixOfFollowAndNofollow = (value.InternalNofollowInlinkCount > 0 && value.InternalFollowInlinkCount > 0) ? 1 : 0;

                    // Counts only followed links whose NonDescriptiveText is true; a null value
                    // counts as false.
                    value.FollowInlinksWithNonDescriptiveText += isFollow && link.NonDescriptiveText == true ? 1 : 0;
                    value.JavaScriptLinkCount += javaScriptLinkIncrement;

                    value.Updated = true;
                }
                else
                {
                    var inlinkCount = new LinkStats
                    {
                        HrefHash = link.HrefHash,
                        InternalInlinkCount = 1,
                        InternalFollowInlinkCount = iFollowInlinkCounter,
                        InternalNofollowInlinkCount = iNofollowInlinkCounter,
                        InternalFollowContentInlinkCount = followContentInlinkCounter,
                        InternalNofollowContentInlinkCount = nofollowContentInlinkCounter,
                        IncomingLinksAreMixOfFollowAndNofollow = (iNofollowInlinkCounter > 0 &&
                                                                  iFollowInlinkCounter > 0 &&
                                                                  iFollowInlinkCounter != iNofollowInlinkCounter)
                            ? 1
                            : 0,
                        FollowInlinksWithNonDescriptiveText = isFollow && link.NonDescriptiveText == true ? 1 : 0,
                        JavaScriptLinkCount = javaScriptLinkIncrement,
                        Updated = true
                    };

                    if (!isHrefOnParentUrlMultipleTimes)
                    {
                        if (isFollow)
                        {
                            inlinkCount.InternalFollowedInlinkUrlCount = 1;
                            _processedFollowedLinkUrls.Add(joinedUrlHash);
                        }
                        else
                        {
                            inlinkCount.InternalNofollowedInlinkUrlCount = 1;
                            _processedNoFollowedLinkUrls.Add(joinedUrlHash);
                        }
                        inlinkCount.InternalInlinkUrlCount = 1;
                    }

                    _processedLinks.Add(link.HrefHash, inlinkCount);
                }

                // this hash is the main filter
                return _processedAnchors.Add(htmlNodeHash);
            }
            catch (Exception ex)
            {
                // A failure is logged and the call falls through to return false.
                _logger.Warning(ex, "Failed to add link {Url} to memory scheduler", link.Href);
            }
        }

        return false;
    }

    /// <summary>
    /// Row shape for the Link preload in Fill. The converters apply only to System.Text.Json
    /// serialization of these values.
    /// </summary>
    public class LinkDto
    {
        [JsonConverter(typeof(LongToStringConverter))]
        public long HrefHash { get; set; }
        
        [JsonConverter(typeof(LongToStringConverter))]
        public long ParentUrlHash { get; set; } 
        
        [JsonConverter(typeof(LongToStringConverter))]
        public long HtmlNodeUrlTextHash { get; set; }
        
        public bool IsNofollow { get; set; }
    }

    /// <summary>
    /// Empties all five collections; the instance stays usable and simply starts from nothing.
    /// </summary>
    public void Dispose()
    {
        _processedLinks?.Clear();
        _processedFollowedLinkUrls?.Clear();
        _processedLinkUrls?.Clear();
        _processedAnchors?.Clear();
        _processedNoFollowedLinkUrls?.Clear();
    }
}
