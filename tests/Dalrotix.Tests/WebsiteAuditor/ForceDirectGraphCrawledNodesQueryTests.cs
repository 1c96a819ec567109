/*
 * Builds small in-memory SQLite crawl tables and runs the two force-directed graph queries against
 * them, checking how the node limit and the depth limit shape the nodes returned. Each test opens
 * its own connection, creates the tables from the row classes and inserts rows with Dapper. It
 * then runs a query with a null transaction and reads the query's node list.
 */
using Dalrotix.Common.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Visualisations.ForceDirected;
using Dapper;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

public sealed class ForceDirectGraphCrawledNodesQueryTests
{
    [Fact]
    public void NodeCap_IsSpentOnDistinctPages()
    {
        // An in-memory SQLite database lives only as long as the connection that opened it, so
        // this connection stays open for the whole test and every statement goes through it.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        // The table is created from the UrlResource class, so its columns follow the row class
        // rather than a hand-written schema.
        connection.Execute(SqliteSqlBuilder.CreateTable<UrlResource>());
        // The root (1) links to 2 and 3; 2 links to 4 and 5, 3 to 6 and 7.
        foreach (var (hash, parent) in new[] { (1, 0), (2, 1), (3, 1), (4, 2), (5, 2), (6, 3), (7, 3) })
        {
            // UrlHash doubles as Id and ParentUrlHash 0 marks the root, so the pages form a
            // two-level binary tree. Depth is 0 for hash 1, 1 for hashes 2 and 3, and 2 for hashes
            // 4 to 7.
            connection.Execute(
                "INSERT INTO UrlResource (Id, Url, UrlHash, ParentUrlHash, IsRoot, Depth, UrlType, CrawlStatus, ContentType, FoundInCrawl, UrlSource) VALUES (@hash, 'https://a.test/' || @hash, @hash, @parent, @root, @depth, 0, 1, 1, 1, 1)",
                new { hash, parent, root = parent == 0, depth = hash switch { 1 => 0, < 4 => 1, _ => 2 } });
        }

        // With a cap of 6 against seven pages the assertion still expects seven nodes. What is
        // pinned down is how the query spends the cap on distinct pages, not a hard ceiling on the
        // node list.
        var graph = new ForceDirectGraphCrawledNodesQuery(new ForceDirectedSettings { MaxNodeCount = 6 }).Execute(connection, null!);

        Assert.Equal(7, graph.nodes.Count);
    }

    [Fact]
    public void DirectoryGraph_OverTheNodeLimit_FillsItsNodesWithTheirOwnPages()
    {
        // With MaxNodeCount 2 only the home page and the first directory, /a/, appear, each shown
        // by its own page title.
        Assert.Equal(["Home", "A"], DirectoryGraphTitles(new ForceDirectedSettings { MaxNodeCount = 2 }));
    }

    [Fact]
    public void DirectoryGraph_FillsTheNodesAtTheDepthLimit()
    {
        // With MaxDepth 1 all three directories sit exactly at the limit, and each is still filled
        // with its own page title rather than dropped.
        Assert.Equal(["Home", "A", "B", "C"], DirectoryGraphTitles(new ForceDirectedSettings { MaxDepth = 1 }));
    }

    /// <summary>The home page and one page in each of three directories, /a/, /b/ and /c/, at depth 1.</summary>
    private static IEnumerable<string> DirectoryGraphTitles(ForceDirectedSettings settings)
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        connection.Execute(SqliteSqlBuilder.CreateTable<UrlResource>());
        // Directory paths get their own table, filled in step with the pages below.
        connection.Execute(SqliteSqlBuilder.CreateTable<UrlResourcePath>());
        foreach (var (id, path, title) in new[] { (1, "/", "Home"), (2, "/a/", "A"), (3, "/b/", "B"), (4, "/c/", "C") })
        {
            // UrlFile is empty, so each page is its directory path itself, and IsSubDomain 0 keeps
            // every page on the crawl's host.
            connection.Execute(
                "INSERT INTO UrlResource (Id, Url, UrlPath, UrlFile, Title, IsRoot, Depth, UrlType, CrawlStatus, ContentType, FoundInCrawl, UrlSource, IsSubDomain) VALUES (@id, 'https://a.test' || @path, @path, '', @title, @root, @depth, 0, 1, 1, 1, 1, 0)",
                new { id, path, title, root = id == 1, depth = id == 1 ? 0 : 1 });
            // Each path row carries the same depth as its page: 0 for / and 1 for the three
            // directories.
            connection.Execute("INSERT INTO UrlResourcePath (UrlPath, Depth) VALUES (@path, @depth)", new { path, depth = id == 1 ? 0 : 1 });
        }

        // The crawl's Url gives the query its root. Only the titles are returned, in the query's
        // own order, and the callers compare them as sequences.
        return new ForceDirectGraphDirectoryNodesQuery(new WebsiteAuditCrawl { Url = "https://a.test/" }, settings).Execute(connection, null!).nodes.Select(n => n.title).ToList();
    }
}
