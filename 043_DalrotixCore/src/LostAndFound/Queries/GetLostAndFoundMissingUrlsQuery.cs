/*
 * Pages through a crawl's URLs stored with state 4 (NotFound in LostAndFoundState) in the attached
 * Lost and Found file. It can optionally keep only URLs whose previous-crawl hint bitfield has a
 * given hint bit set. It attaches the file as laf, builds the WHERE clause, runs a sorted
 * LIMIT/OFFSET select, and detaches in a finally block. A missing file or any error returns an
 * empty list.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Dalrotix.Core.LostAndFound.Queries
{
    public sealed class GetLostAndFoundMissingUrlsQuery : IDatabaseQueryWithAttach<List<LostAndFoundUrl>>
    {
        private readonly long _websiteAuditCrawlId;
        private readonly string _lostAndFoundDbPath;
        private readonly int? _hintIndexFilter;
        private readonly int _limit;
        private readonly int _offset;

        public GetLostAndFoundMissingUrlsQuery(
            long websiteAuditCrawlId,
            string lostAndFoundDbPath,
            int? hintIndexFilter = null,
            int limit = 1000,
            int offset = 0)
        {
            _websiteAuditCrawlId = websiteAuditCrawlId;
            _lostAndFoundDbPath = lostAndFoundDbPath ?? throw new ArgumentNullException(nameof(lostAndFoundDbPath));
            _hintIndexFilter = hintIndexFilter;
            // Limit is capped at 10,000 and a negative offset becomes 0. For example, limit 50000
            // and offset -5 become 10000 and 0.
            _limit = Math.Min(limit, 10000); // Cap at 10K for safety
            _offset = Math.Max(offset, 0);
        }

        public List<LostAndFoundUrl> Execute(IDbConnection connection)
        {
            if (!File.Exists(_lostAndFoundDbPath))
            {
                return [];
            }

            try
            {
                connection.Execute("ATTACH DATABASE @DatabasePath AS laf", new { DatabasePath = _lostAndFoundDbPath });
                try
                {
                    // Single-query optimization: direct table query with state filter
                    // State 4 represents Missing in URLs only comparison
                    var whereClause = "WHERE laf.CurrentWebsiteAuditCrawlId = @CrawlId AND laf.LostAndFoundState = 4";

                    // Add hint index filter if specified
                    // Byte index = hintIndex / 8, Bit index = hintIndex % 8
                    var byteIndex = 0;
                    var bitIndex = 0;
                    if (_hintIndexFilter.HasValue)
                    {
                        // Splits the hint index into a byte and a bit, lowest bit first, the same
                        // order CountBitsInByte uses. For example, hint 19 gives byte 2, bit 3.
                        byteIndex = _hintIndexFilter.Value / 8;
                        bitIndex = _hintIndexFilter.Value % 8;

                        // Reads one element of the stored hints at the 1-based ByteIndex, turns it
                        // into a number with unicode(), and tests bit BitIndex. Rows with NULL
                        // hints are excluded. Only fixed text is appended here, and the index
                        // values travel as parameters.
                        whereClause += " AND (laf.PreviousTriggeredHints IS NOT NULL " +
                                          "AND (unicode(SUBSTR(laf.PreviousTriggeredHints, @ByteIndex, 1)) & (1 << @BitIndex)) != 0)";
                    }

                    // The only interpolated part is whereClause, which is built from fixed
                    // strings. Ordering by Url keeps the row order the same between pages.
                    // InternalFollowedInlinkUrlPercentile is not selected, so it stays null on the
                    // results.
                    var sql = $@"SELECT
    laf.UriHash,
    laf.LostAndFoundState,
    laf.Url,
    laf.CrawlStatus,
    laf.HttpStatus,
    laf.IndexableStatus,
    laf.CrawlSource,
    laf.UrlSource
FROM laf.LostAndFoundUrl laf
{whereClause}
ORDER BY laf.Url
LIMIT @Limit OFFSET @Offset";

                    // ByteIndex is passed as byteIndex + 1 because substr counts from 1, so hint
                    // 19 sends 3.
                    return connection.Query<LostAndFoundUrl>(sql,
                        new
                        {
                            CrawlId = _websiteAuditCrawlId,
                            Limit = _limit,
                            Offset = _offset,
                            ByteIndex = byteIndex + 1, // SQLite substr is 1-indexed
                            BitIndex = bitIndex
                        }).AsList();
                }
                finally
                {
                    connection.Execute("DETACH DATABASE laf");
                }
            }
            catch (Exception)
            {
                // Database might not exist or be corrupted
                return [];
            }
        }
    }
}
