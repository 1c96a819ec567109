using Dalrotix.Common.Data;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Query;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dapper;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

/// <summary>
/// The three bookmark link lists of a page in the links report, read from an audit database whose
/// tables are built from the row classes as the migrations do.
/// </summary>
public sealed class BookmarkLinksQueryTests : IDisposable
{
    private const long Page = 1, Other = 2, Third = 3;
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public BookmarkLinksQueryTests()
    {
        _connection.Open();
        _connection.Execute(SqliteSqlBuilder.CreateTable<Link>());
        _connection.Execute(SqliteSqlBuilder.CreateTable<UrlResource>());
        _connection.Execute(SqliteSqlBuilder.CreateTable<UrlResourceLink>());
        foreach (var urlHash in new[] { Page, Other, Third })
        {
            _connection.Execute("INSERT INTO UrlResource (UrlHash, UrlType) VALUES (@urlHash, 0)", new { urlHash });
        }

        // From the page to itself, from the page to another page, from a third page to the page,
        // and one link without a bookmark.
        AddLink(10, Page, Page, "https://a.test/#top", true);
        AddLink(11, Page, Other, "https://a.test/other#part", true);
        AddLink(12, Third, Page, "https://a.test/#faq", true);
        AddLink(13, Third, Page, "https://a.test/", false);
    }

    public void Dispose() => _connection.Dispose();

    private void AddLink(long nodeHash, long parentUrlHash, long hrefHash, string href, bool containsBookmark)
    {
        _connection.Execute(
            "INSERT INTO Link (Href, HrefHash, ParentUrlHash, HtmlNodeUrlTextHash, ContainsBookmark, IsInternal) VALUES (@href, @hrefHash, @parentUrlHash, @nodeHash, @containsBookmark, 1)",
            new { href, hrefHash, parentUrlHash, nodeHash, containsBookmark });
        _connection.Execute(
            "INSERT INTO UrlResourceLink (HrefHash, ParentUrlHash, HtmlNodeUrlTextHash) VALUES (@hrefHash, @parentUrlHash, @nodeHash)",
            new { hrefHash, parentUrlHash, nodeHash });
    }

    private IEnumerable<string> Hrefs(BookmarkType bookmarkType) =>
        new FetchBookmarkLinksQuery(null!, bookmarkType, Page).Execute(_connection, null!).Select(l => l.Href);

    [Fact]
    public void SelfOutgoingAndIncoming_EachListOnlyItsOwnBookmarkLinks()
    {
        Assert.Equal(["https://a.test/#top"], Hrefs(BookmarkType.Self));
        Assert.Equal(["https://a.test/other#part"], Hrefs(BookmarkType.Outgoing));
        Assert.Equal(["https://a.test/#faq"], Hrefs(BookmarkType.Incoming));
    }
}
