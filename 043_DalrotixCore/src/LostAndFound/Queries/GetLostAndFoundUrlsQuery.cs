using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.LostAndFound.Queries;

/// <summary>
/// Query for retrieving Lost and Found URLs from the database.
/// </summary>
public sealed class GetLostAndFoundUrlsQuery : IDatabaseQueryWithAttach<List<LostAndFoundUrl>>
{
    private readonly long _websiteAuditCrawlId;
    private readonly string _lostAndFoundDbPath;
    private readonly string _mainDbPath;
    private readonly LostAndFoundState? _stateFilter;
    private readonly int? _hintIndexFilter;
    private readonly int _limit;
    private readonly int _offset;

    /// <summary>
    /// Initializes a new instance of the GetLostAndFoundUrlsQuery.
    /// </summary>
    /// <param name="websiteAuditCrawlId">The current crawl ID to filter by.</param>
    /// <param name="lostAndFoundDbPath">Path to the Lost and Found database file.</param>
    /// <param name="mainDbPath">Path to the main database file (for URL join).</param>
    /// <param name="stateFilter">Optional filter by Lost and Found state.</param>
    /// <param name="hintIndexFilter">Optional filter by hint index.</param>
    /// <param name="limit">Maximum number of URLs to return (default: 1000).</param>
    /// <param name="offset">Number of URLs to skip for pagination (default: 0).</param>
    public GetLostAndFoundUrlsQuery(
        long websiteAuditCrawlId,
        string lostAndFoundDbPath,
        string mainDbPath,
        LostAndFoundState? stateFilter = null,
        int? hintIndexFilter = null,
        int limit = 1000,
        int offset = 0)
    {
        _websiteAuditCrawlId = websiteAuditCrawlId;
        _lostAndFoundDbPath = lostAndFoundDbPath ?? throw new ArgumentNullException(nameof(lostAndFoundDbPath));
        _mainDbPath = mainDbPath ?? throw new ArgumentNullException(nameof(mainDbPath));
        _stateFilter = stateFilter;
        _hintIndexFilter = hintIndexFilter;
        // Limits above 10000 come down to 10000, but zero or negative values pass through
        // unchanged to the SQL LIMIT.
        _limit = Math.Min(limit, 10000); // Cap at 10k for safety
        // A negative offset is treated as 0, so paging never starts before the first row.
        _offset = Math.Max(offset, 0);
    }

    public List<LostAndFoundUrl> Execute(IDbConnection connection)
    {
        // If either database file is absent, the caller gets an empty page instead of an error,
        // because ATTACH would otherwise create a new empty file.
        if (!File.Exists(_lostAndFoundDbPath) || !File.Exists(_mainDbPath))
        {
            return [];
        }

        try
        {
            // Attach the Lost and Found database
            connection.Execute("ATTACH DATABASE @Path AS laf", new { Path = _lostAndFoundDbPath });
            
            try
            {
                // Build WHERE clause
                var whereClause = "WHERE laf.CurrentWebsiteAuditCrawlId = @CrawlId";
                
                if (_stateFilter.HasValue)
                {
                    whereClause += " AND laf.LostAndFoundState = @State";
                }
                
                var byteIndex = 0;
                var bitIndex = 0;
                if (_hintIndexFilter.HasValue)
                {
                    // Calculate byte index and bit mask for hint index using right-to-left indexing
                    // Check both PreviousTriggeredHints and CurrentTriggeredHints
                    byteIndex = _hintIndexFilter.Value / 8;
                    bitIndex = _hintIndexFilter.Value % 8; // Right to left bit indexing
                    // A URL matches when the hint bit is set in either crawl's hint set. A NULL
                    // set, or one too short to reach the byte, does not match.
                    whereClause += " AND ((laf.PreviousTriggeredHints IS NOT NULL AND (unicode(SUBSTR(laf.PreviousTriggeredHints, @ByteIndex, 1)) & (1 << @BitIndex)) != 0) OR (laf.CurrentTriggeredHints IS NOT NULL AND (unicode(SUBSTR(laf.CurrentTriggeredHints, @ByteIndex, 1)) & (1 << @BitIndex)) != 0))";
                }

                // Build SQL query to join Lost and Found URLs with main database URLs
                // to get the actual URL strings
                var sql = $@"SELECT
    laf.UriHash,
    laf.LostAndFoundState,
    main.Url
FROM laf.LostAndFoundUrl laf
LEFT JOIN main.UrlResource main ON main.UrlHash = laf.UriHash
{whereClause}
ORDER BY laf.UriHash
LIMIT @Limit OFFSET @Offset";

                // ByteIndex and BitIndex are always bound, even without a hint filter, because the
                // anonymous object has a fixed shape. The SQL uses them only when the filter
                // clause is present.
                var parameters = new
                {
                    CrawlId = _websiteAuditCrawlId,
                    State = _stateFilter.HasValue ? (int?)_stateFilter.Value : null,
                    Limit = _limit,
                    Offset = _offset,
                    ByteIndex = byteIndex + 1, // SQLite SUBSTR is 1-based
                    BitIndex = bitIndex
                };
                
                // ORDER BY UriHash keeps pages stable between calls, so LIMIT/OFFSET paging
                // neither repeats nor skips rows while the data is unchanged.
                return connection.Query<LostAndFoundUrl>(sql, parameters).AsList();
            }
            finally
            {
                // Always detach databases
                connection.Execute("DETACH DATABASE laf");
            }
        }
        catch (Exception)
        {
            // Return empty list if the query fails
            return [];
        }
    }
}
