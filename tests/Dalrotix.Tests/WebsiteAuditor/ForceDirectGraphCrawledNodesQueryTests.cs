using Dalrotix.Common.Data;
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
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        connection.Execute(SqliteSqlBuilder.CreateTable<UrlResource>());
        // The root (1) links to 2 and 3; 2 links to 4 and 5, 3 to 6 and 7.
        foreach (var (hash, parent) in new[] { (1, 0), (2, 1), (3, 1), (4, 2), (5, 2), (6, 3), (7, 3) })
        {
            connection.Execute(
                "INSERT INTO UrlResource (Id, Url, UrlHash, ParentUrlHash, IsRoot, Depth, UrlType, CrawlStatus, ContentType, FoundInCrawl, UrlSource) VALUES (@hash, 'https://a.test/' || @hash, @hash, @parent, @root, @depth, 0, 1, 1, 1, 1)",
                new { hash, parent, root = parent == 0, depth = hash switch { 1 => 0, < 4 => 1, _ => 2 } });
        }

        var graph = new ForceDirectGraphCrawledNodesQuery(new ForceDirectedSettings { MaxNodeCount = 6 }).Execute(connection, null!);

        Assert.Equal(7, graph.nodes.Count);
    }
}
