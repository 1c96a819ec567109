/*
 * Builds an in-memory UrlResource table from the row class, inserts two rows on different hosts,
 * and runs FetchUrlsByPathQuery against them.
 */
using Dalrotix.Common.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Queries;
using Dapper;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

/// <summary>The page search of the report's URL picker, over an audit table built from the row class.</summary>
public sealed class FetchUrlsByPathQueryTests : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lasts only while this connection is open, so it is opened in
    /// the constructor and disposed with the test.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public FetchUrlsByPathQueryTests()
    {
        _connection.Open();
        // The table is created from the UrlResource class itself, so these columns come from that
        // class rather than from migrations.
        _connection.Execute(SqliteSqlBuilder.CreateTable<UrlResource>());
        // Row 1 is the page the internal filter is expected to return.
        _connection.Execute("INSERT INTO UrlResource (Id, Url, UrlType) VALUES (1, 'https://a.test/blog/', 0), (2, 'https://b.test/blog/', 1)");
    }

    public void Dispose() => _connection.Dispose();

    private List<string> Urls(bool internalUrls, string path) =>
        new FetchUrlsByPathQuery(1, internalUrls, path).Execute(_connection, null).Select(u => u!.Url).ToList();

    /// <summary>
    /// A search made of nothing but a minus sign returns no rows, even without the internal filter.
    /// </summary>
    [Fact]
    public void OnlyALoneMinusSign_NoRows() => Assert.Empty(Urls(false, " - "));

    /// <summary>
    /// Both rows contain "blog", but only the internal one is returned.
    /// </summary>
    [Fact]
    public void WordWithTheInternalFilter_FindsOnlyInternalPages() => Assert.Equal(["https://a.test/blog/"], Urls(true, "blog"));
}
