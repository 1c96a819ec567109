/*
 * Tags candidate rows in the UrlResource table with an IsolatedReason, working through them in
 * fixed-width Id ranges so only one range of rows is held in memory at a time. Each range is read
 * and classified from its UrlSource and inbound link count. A breadth-first walk over
 * ParentUrlHash then tags the descendants of newly tagged pages as LinkedFromIsolated, and all
 * collected rows are written back before the next range is read. Every read filters on
 * IsolatedReason IS NULL, so rows already tagged by an earlier range's child walk are skipped when
 * their own range comes up.
 */
using System.Data;
using System.Runtime.InteropServices;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using UriSource = Dalrotix.Core.Uris.UriSource;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Commands
{
    public class UpdateIsolatedUrlsCommand : ProcessDatabaseCommand
    {
        public UpdateIsolatedUrlsCommand(long websiteAuditCrawlId, Action<string, int, int, int> message, CancellationToken cancellationToken)
            : base(message, cancellationToken)
        {
        }

        public override void Execute(IDatabaseSession databaseSession)
        {
            Query(databaseSession, (connection, transaction) =>
            {
                // These are SQLite connection settings: temporary tables and indexes are kept in
                // memory, up to 256 MiB (268435456 bytes) of the file is memory-mapped, and a
                // locked database is waited on for up to 5000 ms before failing.
                connection.Execute("PRAGMA temp_store=MEMORY;", transaction: transaction);
                connection.Execute("PRAGMA mmap_size=268435456;", transaction: transaction);
                connection.Execute("PRAGMA busy_timeout=5000;", transaction: transaction);
            });

            // Serves the child lookups in FindIsolatedChildren, which filter on ParentUrlHash plus
            // the same type and status columns; IF NOT EXISTS lets the command run again without
            // error.
            Execute(databaseSession,
                "CREATE INDEX IF NOT EXISTS IX_UrlResource_ParentUrlHash_Isolation ON UrlResource (ParentUrlHash, UrlType, CrawlStatus, ContentType)");

            var totalUrls   = 0;
            var startId     = 0L;
            var maxId       = 0L;

            Query(databaseSession, (readConnection, transaction) =>
            {
                // The three result sets must be read in the order they are selected: the count,
                // then MAX, then MIN.
                using var multi = readConnection.QueryMultiple(
                    """
                    SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND InternalFollowInlinkCount < 2;
                    SELECT MAX(Id) FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND InternalFollowInlinkCount < 2;
                    SELECT MIN(Id) FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND InternalFollowInlinkCount < 2;
                    """, transaction: transaction);

                totalUrls   = multi.ReadFirstOrDefault<int>();
                if (totalUrls == 0)
                {
                    // This return leaves only the lambda, which is why the same test is repeated
                    // after the query to leave Execute.
                    return;
                }

                maxId    = multi.ReadFirstOrDefault<long>();
                startId  = multi.ReadFirstOrDefault<long>();
            });

            if (totalUrls == 0)
            {
                return;
            }

            AnalyzeDatabase(databaseSession);

            // 25k-wide id-range cursors over the candidate urls
            var analysed        = 0;
            var currentProgress = 0;
            // totalUrls is the denominator for every progress message and counts candidates
            // whether or not they end up tagged.
            SendMessage("Analysing URL Isolation Status", currentProgress, totalUrls);

            var low             = startId;
            var high            = startId + 25_000;
            var updateRows      = new List<IsolatedUrlUpdateDto>(1000);
            var parentHashes    = new List<long>(500); // parent hashes of anchor-sourced urls, in page order

            while (true)
            {
                // The bounds are captured before being advanced, so the query and the stop test
                // use the range just read. Example: with startId 10 and maxId 60000, the ranges
                // [10,25010), [25010,50010) and [50010,75010) are read, then [75010,100010) comes
                // back empty with wasHigh at or above maxId and the loop ends.
                var wasLow  = low;
                var wasHigh = high;
                var inRange = Query<IsolatedUrlDto>(databaseSession,
                    """
                    SELECT Id, Url, UrlHash, ParentUrlHash, InternalFollowInlinkCount, OutgoingLinkCount, CrawlSource, UrlSource
                    FROM UrlResource
                    WHERE Id >= @StartId AND Id < @EndId
                      AND UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1
                      AND InternalFollowInlinkCount < 2 AND IsolatedReason IS NULL
                    """,
                    new { StartId = wasLow, EndId = wasHigh }).AsList();

                low  = high;
                high = low + 25_000;

                // An empty range inside the Id span, caused by gaps or by rows already tagged,
                // moves on. Only an empty range ending at or past maxId stops the loop, so the
                // loop ends by reading one empty range after the last row.
                if (inRange.Count == 0)
                {
                    if (wasHigh >= maxId)
                    {
                        break;
                    }

                    continue;
                }

                // Both lists are allocated once and reused across ranges, so they must be emptied
                // before each range.
                updateRows.Clear();
                parentHashes.Clear();

                // pull out the parent hashes of anchor-sourced urls as we go, so we can batch
                // a single pre-query to work out which of those parents have the matching indexable status
                var spanCandidates = CollectionsMarshal.AsSpan(inRange);
                foreach (var url in spanCandidates)
                {
                    if (url.CrawlSource == CrawlSource.Crawler
                        && url.ParentUrlHash != 0
                        && IsAnchorSource(url.UrlSource))
                    {
                        parentHashes.Add(url.ParentUrlHash);
                    }
                }

                // only dedupe/query when there's actually something to ask about — avoids
                // paying a no-op SQL round-trip on every cursor batch that has no candidates
                HashSet<long>? noindexFollowParentIndexable = null;
                if (parentHashes.Count > 0)
                {
                    var distinctParentHashes = parentHashes.Distinct().ToList();
                    noindexFollowParentIndexable = new HashSet<long>();
                    // Distinct hashes are sent in chunks of 900, and the hits are unioned into one
                    // set. The set stays null when no candidate needs it, which
                    // GetNoindexFollowReason treats as no match.
                    for (var i = 0; i < distinctParentHashes.Count; i += 900)
                    {
                        noindexFollowParentIndexable.UnionWith(
                            Query<long>(databaseSession,
                                "SELECT UrlHash FROM UrlResource WHERE UrlHash IN @Hashes AND IndexableStatus = 2",
                                new { Hashes = distinctParentHashes.GetRange(i, Math.Min(900, distinctParentHashes.Count - i)) }));
                    }
                }

                // first pass classifies every direct isolation and queues it for update — the outgoing-link
                // children of the newly isolated urls are then found below, in rounds
                var urlsNoLongerIsolated = new List<long>(); // url hashes of newly isolated urls that have outgoing links
                foreach (var url in spanCandidates)
                {
                    // Checked for each url, so cancellation can interrupt a large range; throwing
                    // here leaves the pending updates for this range unwritten.
                    ThrowIfCancellationRequested();
                    // Counted before any skip, so every candidate moves progress forward, whether
                    // tagged or not.
                    analysed += 1;

                    if (url.UrlSource is UriSource.Unknown)
                    {
                        continue;
                    }

                    // Only urls found by the crawler are classified; rows from any other
                    // CrawlSource are counted but never tagged.
                    if (url.CrawlSource == CrawlSource.Crawler)
                    {
                        // The query already limits candidates to fewer than two internal follow
                        // inlinks, so every branch except the anchor one tags only the zero-inlink
                        // case. Anchor and seed-list urls depend only on whether their parent is
                        // in the IndexableStatus = 2 set. Example: an Anchor url with one inlink
                        // whose parent hash is in that set gets FoundViaNoindexFollow.
                        IsolatedReason? reason = url.UrlSource switch
                        {
                            UriSource.CanonicalHTTPHeader or
                            UriSource.CanonicalNextHTTPHeader or
                            UriSource.CanonicalPreviousHTTPHeader or
                            UriSource.CanonicalLinkResponse or
                            UriSource.CanonicalNextLink or
                            UriSource.CanonicalPreviousLink or
                            UriSource.CanonicalLinkRendered
                                => url.InternalFollowInlinkCount == 0 ? IsolatedReason.FoundViaCanonical : null,

                            UriSource.Redirect => url.InternalFollowInlinkCount == 0 ? IsolatedReason.FoundViaRedirect : null,

                            UriSource.AlternateLink or
                            UriSource.AlternateHTTPHeader
                                => url.InternalFollowInlinkCount == 0 ? IsolatedReason.FoundViaAlternate : null,

                            UriSource.Anchor or
                            UriSource.AnchorInContent or
                            UriSource.SeedList
                                => GetNoindexFollowReason(url, noindexFollowParentIndexable),

                            UriSource.Iframe or
                            UriSource.IframeOrAjax
                                => url.InternalFollowInlinkCount == 0 ? IsolatedReason.FoundViaIframe : null,

                            _ => url.InternalFollowInlinkCount == 0 ? IsolatedReason.Unkown : null,
                        };

                        if (reason is null)
                        {
                            continue;
                        }

                        // Only pages with outgoing links can be parents in the child walk, so only
                        // their hashes seed it.
                        if (url.OutgoingLinkCount > 0)
                        {
                            urlsNoLongerIsolated.Add(url.UrlHash);
                        }
                        updateRows.Add(new IsolatedUrlUpdateDto(url.Id, reason.Value));
                    }

                    // The check comes after the skips, so when a multiple of 1000 is reached on a
                    // skipped url, no message is sent for that count.
                    if (analysed > 0 && analysed % 1_000 == 0)
                    {
                        SendMessage($"Analysed URL Isolation Status for {analysed} URLs", analysed, totalUrls);
                    }
                }

                // only urls with at least one outgoing link can have children, so skip the child search
                // when the batch had none; the 'already classified' set is the batch's own update rows
                if (urlsNoLongerIsolated.Count > 0)
                {
                    // Keyed by row Id. The database has not been updated yet when the child walk
                    // runs, so this set is what stops a row already queued in this range from
                    // being queued twice.
                    var alreadyClassified = new HashSet<long>(updateRows.Select(u => u.Id));
                    // updateRows grows with every child found. urlsNoLongerIsolated is reused
                    // inside as a scratch buffer and may be cleared there.
                    FindIsolatedChildren(databaseSession, updateRows, urlsNoLongerIsolated, alreadyClassified);
                }

                if (updateRows.Count > 0)
                {
                    // Dapper runs the statement once for each element of updateRows. Writing here,
                    // before the next range is read, is what lets the IsolatedReason IS NULL
                    // filter skip the children tagged in this range.
                    Execute(databaseSession,
                        "UPDATE UrlResource SET IsolatedReason = @IsolatedReason WHERE Id = @Id",
                        updateRows);
                }
            }

            // analysed counts the candidates actually visited. It can fall below totalUrls when
            // rows were tagged by a child walk before their own range was read.
            SendMessage($"Completed analysing URL Isolation Status for {totalUrls} URLs", analysed, totalUrls);
        }

        /// <summary>
        /// Matches the same three sources as the anchor branch of the switch, so parent hashes are
        /// gathered only for urls that will be looked up.
        /// </summary>
        private static bool IsAnchorSource(UriSource urlSource) =>
            urlSource is UriSource.Anchor or UriSource.AnchorInContent or UriSource.SeedList;

        /// <summary>
        /// A zero parent hash, or a null set when the range had no anchor candidates, returns null,
        /// and the url stays untagged. Taking the struct by in passes a read-only reference instead
        /// of a copy.
        /// </summary>
        private static IsolatedReason? GetNoindexFollowReason(in IsolatedUrlDto url, HashSet<long>? noindexFollowParentIndexable)
        {
            if (url.ParentUrlHash != 0 && noindexFollowParentIndexable?.Contains(url.ParentUrlHash) == true)
            {
                return IsolatedReason.FoundViaNoindexFollow;
            }

            return null;
        }

        // recursively isolate outgoing-link children of urls that have been classified as isolated,
        // round by round, until no new parents with outgoing links are found
        private static void FindIsolatedChildren(IDatabaseSession databaseSession, List<IsolatedUrlUpdateDto> urlsToUpdate, List<long> initialParentUrlHashes, HashSet<long> alreadyClassified)
        {
            // parent hashes already processed
            var processedParentHashes = new HashSet<long>(initialParentUrlHashes);

            // This starts as the caller's list. After the swap at the end of the first round it
            // becomes the next-round buffer, so it is cleared if a second round runs.
            var parentHashesToProcess       = initialParentUrlHashes;
            var parentHashesForNextRound    = new List<long>();

            while (parentHashesToProcess.Count > 0)
            {
                parentHashesForNextRound.Clear();

                // SQLite host-parameter limit is 999, so 900 is the safe chunk size for this @Hashes array binder
                for (var i = 0; i < parentHashesToProcess.Count; i += 900)
                {
                    // With 900 or fewer hashes the list itself is bound without copying, and the
                    // chunk loop runs once.
                    var parentHashes = parentHashesToProcess.Count <= 900
                        ? parentHashesToProcess
                        : parentHashesToProcess.GetRange(i, Math.Min(900, parentHashesToProcess.Count - i));

                    // The query has no filter on inlink count or Id range, so children anywhere in
                    // the table are found, and the inlink test is done in code.
                    foreach (var child in Query<IsolatedChildDto>(databaseSession,
                                 """
                                 SELECT Id, UrlHash, InternalFollowInlinkCount, OutgoingLinkCount
                                 FROM UrlResource
                                 WHERE ParentUrlHash IN @Hashes AND UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1
                                   AND IsolatedReason IS NULL
                                 """,
                                 new { Hashes = parentHashes }))
                    {
                        // Children with two or more internal follow inlinks are neither tagged nor
                        // expanded, so their own children are not reached through them.
                        if (child.InternalFollowInlinkCount >= 2 || alreadyClassified.Contains(child.Id))
                        {
                            continue;
                        }

                        alreadyClassified.Add(child.Id);
                        urlsToUpdate.Add(new IsolatedUrlUpdateDto(child.Id, IsolatedReason.LinkedFromIsolated));

                        // only queue pages with outgoing links for the next round, at most once per page
                        if (child.OutgoingLinkCount > 0
                            && processedParentHashes.Add(child.UrlHash))
                        {
                            parentHashesForNextRound.Add(child.UrlHash);
                        }
                    }
                }

                (parentHashesToProcess, parentHashesForNextRound) = (parentHashesForNextRound, parentHashesToProcess);
            }
        }

        /// <summary>
        /// The range query selects exactly these columns under the same names, and Dapper builds
        /// each value from them.
        /// </summary>
        private readonly record struct IsolatedUrlDto(
            long Id,
            string Url,
            long UrlHash,
            long ParentUrlHash,
            int InternalFollowInlinkCount,
            int OutgoingLinkCount,
            CrawlSource CrawlSource,
            UriSource UrlSource);

        [StructLayout(LayoutKind.Auto)]
        private readonly record struct IsolatedChildDto(
            long Id,
            long UrlHash,
            int InternalFollowInlinkCount,
            int OutgoingLinkCount);

        [StructLayout(LayoutKind.Auto)]
        private readonly record struct IsolatedUrlUpdateDto(long Id, IsolatedReason IsolatedReason);
    }
}
