/*
 * Runs the two aggregate queries behind the content extraction and content search grids on an
 * in-memory SQLite database, with each test creating only the tables it needs. For extraction, the
 * query reads the crawl's serialized settings to learn which keys are count operations. Those keys
 * add up their numeric values while other keys count rows, and with no settings row every key
 * counts rows. For search, matches are summed per key, only pages with a nonzero count are
 * counted, and the largest total comes first.
 */
using Dalrotix.Common.Data;
using Dalrotix.Core.ContentExtraction;
using Dalrotix.Core.ContentSearch;
using Dalrotix.Core.ContentExtraction.Queries;
using Dalrotix.Core.ContentSearch.Queries;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dapper;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dalrotix.Tests.Content;

/// <summary>
/// The per-key summaries the content extraction and content search grids read from an audit
/// database: tables built from the row classes as the migrations do, rows written as a crawl stores them.
/// </summary>
public sealed class ContentAggregateQueryTests : IDisposable
{
    /// <summary>
    /// The connection stays open for the whole test, because an in-memory SQLite database lives
    /// only as long as its connection.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public ContentAggregateQueryTests() => _connection.Open();

    public void Dispose() => _connection.Dispose();

    [Fact]
    public void Extraction_CountKeysSumTheirNumbers_OtherKeysCountRows()
    {
        var count = new ContentExtractionItem { Name = "reviews", Path = ".reviews", Operation = ContentExtractionOperation.Count };
        var text = new ContentExtractionItem { Name = "h2", Path = "h2" };
        count.GenerateKeyHash();
        text.GenerateKeyHash();

        var settings = new WebsiteAuditCrawlSettings { ContentExtractionItems = [count, text] };
        _connection.Execute("CREATE TABLE WebsiteAuditCrawl (SerializedSettings TEXT)");
        _connection.Execute("INSERT INTO WebsiteAuditCrawl VALUES (@s)", new { s = JsonHelper.Serialize(settings) });
        _connection.Execute(SqliteSqlBuilder.CreateTable<ContentExtractionData>());
        // The table built from ContentExtractionData has no Value column, so it is added here for
        // the inserts and the query to use.
        _connection.Execute("ALTER TABLE ContentExtractionData ADD COLUMN 'Value' TEXT");

        // Count key: 3 + 4 on page 1, 5 and a non-number on page 2. Text key: 3 values on page 1, 1 on page 2.
        foreach (var (key, url, value) in new (int, long, string)[]
                 {
                     (count.GeneratedKeyHash, 1, "3"), (count.GeneratedKeyHash, 1, "4"), (count.GeneratedKeyHash, 2, "5"), (count.GeneratedKeyHash, 2, "n/a"),
                     (text.GeneratedKeyHash, 1, "a"), (text.GeneratedKeyHash, 1, "b"), (text.GeneratedKeyHash, 1, "c"), (text.GeneratedKeyHash, 2, "d"),
                 })
        {
            _connection.Execute("INSERT INTO ContentExtractionData (KeyHash, UrlHash, Value) VALUES (@key, @url, @value)", new { key, url, value });
        }

        var summaries = new ContentExtractionDataAggregateQuery().Execute(_connection, null!).ToDictionary(s => s.KeyHash);

        var counted = summaries[count.GeneratedKeyHash];
        // The count key gives 3 + 4 + 5 = 12 for both Total and TotalSum, the n/a row adds
        // nothing, and two distinct pages give Urls 2.
        Assert.Equal(12, counted.Total);
        Assert.Equal(12, counted.TotalSum);
        Assert.Equal(2, counted.Urls);

        var rows = summaries[text.GeneratedKeyHash];
        // The text key's four rows give Total 4 with no sum. Columns 3 matches the three values
        // page 1 holds, the most on any page.
        Assert.Equal(4, rows.Total);
        Assert.Equal(0, rows.TotalSum);
        Assert.Equal(2, rows.Urls);
        Assert.Equal(3, rows.Columns);
    }

    [Fact]
    public void Extraction_WithoutCrawlSettings_EveryKeyCountsRows()
    {
        _connection.Execute("CREATE TABLE WebsiteAuditCrawl (SerializedSettings TEXT)");
        _connection.Execute(SqliteSqlBuilder.CreateTable<ContentExtractionData>());
        _connection.Execute("ALTER TABLE ContentExtractionData ADD COLUMN 'Value' TEXT");
        // Both rows share key 7 and page 1. With no settings row marking the key as a count, Total
        // is the row count 2, not the sum 30.
        _connection.Execute("INSERT INTO ContentExtractionData (KeyHash, UrlHash, Value) VALUES (7, 1, '10'), (7, 1, '20')");

        var summary = Assert.Single(new ContentExtractionDataAggregateQuery().Execute(_connection, null!));

        Assert.Equal(2, summary.Total);
        Assert.Equal(1, summary.Urls);
    }

    [Fact]
    public void Search_SumsMatches_CountsOnlyPagesWithAMatch_LargestFirst()
    {
        _connection.Execute(SqliteSqlBuilder.CreateTable<ContentSearchData>());
        _connection.Execute(
            @"INSERT INTO ContentSearchData (KeyHash, Term, UrlHash, Count) VALUES
              (1, 'cookie', 10, 2), (1, 'cookie', 11, 0), (1, 'cookie', 12, 1),
              (2, 'privacy', 10, 5), (2, 'privacy', 11, 4)");

        var summaries = new ContentSearchDataAggregateQuery().Execute(_connection, null!);

        // Key 2 totals 5 + 4 = 9 and key 1 totals 2 + 0 + 1 = 3, so key 2 comes first. Key 1's
        // page 11 has count 0 and is left out of its Urls.
        Assert.Equal([2L, 1L], summaries.Select(s => s.KeyHash));
        Assert.Equal(9, summaries[0].Total);
        Assert.Equal(2, summaries[0].Urls);
        Assert.Equal(3, summaries[1].Total);
        Assert.Equal(2, summaries[1].Urls);
    }
}
