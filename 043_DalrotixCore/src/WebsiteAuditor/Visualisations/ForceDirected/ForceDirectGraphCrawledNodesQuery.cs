/*
 * Builds a graph of crawled pages for a force-directed view, starting from one root page and
 * following parent-to-child links stored in UrlResource through ParentUrlHash. Execute loads the
 * root, then NextDepth queries each node's children and recurses depth-first, appending every node
 * to the shared _nodes list and counting it in _nodeCount until MaxNodeCount is passed. Execute
 * then drops repeated url hashes, turns each surviving node's parentUrlHash into a Link, and
 * records totals. NextDepth reuses the SELECT prefix built in Execute, so Execute must run first.
 */
using System.Data;
using System.Text;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Visualisations.ForceDirected;

/// <summary>
/// The instance holds state between calls: _nodeCount is never reset, while _graph and _nodes are
/// replaced on each Execute.
/// </summary>
public sealed class ForceDirectGraphCrawledNodesQuery : IDatabaseQuery<Graph>
{
    private readonly ForceDirectedSettings _settings;

    private Graph _graph;
    /// <summary>
    /// Counts every node created, the root and repeated url hashes included, and is checked against
    /// MaxNodeCount before and during each expansion.
    /// </summary>
    private int _nodeCount;
    /// <summary>
    /// Working list filled by NextDepth, which may hold the same urlHash more than once; Execute
    /// keeps only the first occurrence of each.
    /// </summary>
    private List<Node> _nodes;

    public ForceDirectGraphCrawledNodesQuery(ForceDirectedSettings settings) => _settings = settings;

    /// <summary>
    /// Returns an empty Graph when no root row is found; otherwise it fills nodes, links, TotalUrls
    /// and AvailableUrls.
    /// </summary>
    public Graph Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The columns of both indexes match the filter that NextDepth puts on child rows, and IF
        // NOT EXISTS makes repeated runs harmless.
        connection.Execute(@"CREATE INDEX IF NOT EXISTS index_UrlResource_ForceDirectGraphCrawlNodes6 on UrlResource (ParentUrlHash, UrlType, CrawlStatus, ContentType, FoundInCrawl)", transaction: transaction);
        connection.Execute(@"CREATE INDEX IF NOT EXISTS index_UrlResource_ForceDirectGraphCrawlNodesIndexableStatus6 on UrlResource (ParentUrlHash, UrlType, CrawlStatus, ContentType, FoundInCrawl)", transaction: transaction);

        _graph = new Graph();

        var sql = new StringBuilder();

        // Each row maps to InternalPage; a null Depth is read as 0, and the inlink percentile
        // column arrives as UrlRank.
        sql.Append(@"SELECT
            u.Id,
            u.Url,
            u.UrlFile,
            u.UrlPath,
            u.UrlHash,
            u.ParentUrlHash,
            u.Title,
            u.Header1,
            u.Header2,
            u.ParentUrl,
            CASE WHEN u.Depth IS NULL THEN 0 ELSE u.Depth END as Depth,
            u.InternalFollowedInlinkUrlPercentile as UrlRank,
            u.InternalFollowInlinkCount as FollowInlinkCount,
            u.InternalFollowedInlinkUrlCount as FollowedInlinkUrlCount,
            u.CrawlStatus,
            u.IndexableStatus,");

        sql.Append(ChildrenSqlSelect());

        sql.Append(@" FROM UrlResource u ");

        // The root query gets its own copy so that sql stays without a WHERE clause and NextDepth
        // can append its child filter to it.
        var rootSql = new StringBuilder();
        rootSql.Append(sql);

        // A UrlId of 0 starts from the row flagged IsRoot; any other value starts from that row's
        // Id.
        if (_settings.UrlId == 0)
        {
            rootSql.Append("WHERE u.IsRoot = 1");
        }
        else
        {
            rootSql.Append("WHERE u.Id = @Id");
        }

        rootSql.Append(" LIMIT 1");

        var root = connection.Query<InternalPage>(rootSql.ToString(), new { Id = _settings.UrlId, IndexableStatus = IndexableStatus.Indexable }, transaction).FirstOrDefault();

        if (root == null)
        {
            // Neither nodes nor links are assigned on this path.
            return _graph;
        }

        _nodes = new List<Node>(_settings.MaxNodeCount);
        _graph.links = new List<Link>(_settings.MaxNodeCount);

        var node = new Node();
        node.id = root.Id;
        node.urlHash = root.UrlHash;
        node.name = root.Title;
        node.value = root.Url;
        node.depth = root.Depth;
        node.urlFile = root.UrlFile;
        node.urlPath = root.UrlPath;
        node.header1 = root.Header1;
        node.header2 = root.Header2;
        node.followedLinks = root.FollowInlinkCount;
        node.linkingUrlPercentile = root.FollowedInlinkUrlPercentile;
        node.percentageOfLinkingUrls = Percentage(root);
        node.uniqueFollowedLinks = root.FollowedInlinkUrlCount;
        node.title = root.Title;
        node.parentUrl = root.ParentUrl;
        node.urlRank = root.UrlRank;
        node.childrenUrls = root.Children;
        node.indexable = (root.IndexableStatus == IndexableStatus.Indexable);
        node.indexableStatus = root.IndexableStatus;
        node.crawlStatus = root.CrawlStatus;
        // parentUrlHash is not set for the root, so the link loop below gives it no incoming link.
        node.isRoot = true;

        _nodeCount++;

        _nodes.Add(node);

        var currentDepth = root.Depth + 1;
        // The first pass adds only the root's direct children (isRoot stops recursion); the loop
        // below then expands each of those children.
        NextDepth(connection, transaction, sql, node, currentDepth, _settings.MaxDepth, true);

        // A snapshot is needed because NextDepth appends to _nodes, and enumerating a List while
        // it changes throws.
        var parentNodes = new List<Node>(_settings.MaxNodeCount);
        parentNodes.AddRange(_nodes);

        foreach (var parent in parentNodes)
        {
            if (parent.isRoot)
            {
                continue;
            }

            // Only nodes in the snapshot (the root's direct children) are expanded here; deeper
            // levels come from recursion inside NextDepth.
            NextDepth(connection, transaction, sql, parent, parent.depth + 1, _settings.MaxDepth, false);
        }

        parentNodes.Clear();

        // De-dupe the cache 
        var cacheUrlHashes = new HashSet<long>(_nodes.Count);

        _graph.nodes = new List<Node>(_nodes.Count);

        // The first node seen for a hash wins, so its parentUrlHash decides its link.
        foreach (var cache in _nodes)
        {
            var added = cacheUrlHashes.Add(cache.urlHash);
            if (added)
            {
                _graph.nodes.Add(cache);
            }
        }

        var urlHashes = new HashSet<long>();
        foreach (var url in _graph.nodes)
        {
            urlHashes.Add(url.urlHash);
        }

        // A node gets no link when parentUrlHash is 0, when it names the node itself, or when the
        // parent is not in the graph, so every link joins two nodes that are present.
        foreach (var node2 in _graph.nodes)
        {
            node2.children = new List<Node>();

            if (node2.parentUrlHash == 0)
            {
                continue;
            }

            if (node2.urlHash == node2.parentUrlHash)
            {
                continue;
            }

            if (!urlHashes.Contains(node2.parentUrlHash))
            {
                continue;
            }

            _graph.links.Add(new Link
            {
                source = node2.parentUrlHash,
                target = node2.urlHash
            });
        }

        _nodes.Clear();
        _graph.TotalUrls = _graph.nodes.Count;
        // Uses the same filter as the child query but over the whole table, so it can be compared
        // with TotalUrls.
        _graph.AvailableUrls = connection.ExecuteScalar<int>(@"SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND FoundInCrawl = 1 AND UrlSource IN (1, 2) AND ParentUrlHash <> UrlHash", transaction: transaction);

        return _graph;
    }

    /// <summary>
    /// A correlated subquery counts each row's qualifying children; NextDepth skips recursion when
    /// this Children value is 0 or less.
    /// </summary>
    private static StringBuilder ChildrenSqlSelect()
    {
        var select = new StringBuilder();
        select.Append(@"(SELECT COUNT(0) FROM UrlResource uc WHERE uc.ParentUrlHash = u.UrlHash AND uc.UrlType = 0 AND uc.CrawlStatus = 1 AND uc.ContentType = 1 AND uc.FoundInCrawl = 1 AND uc.UrlSource IN (1, 2) AND uc.ParentUrlHash <> uc.UrlHash) as Children");
        return select;
    }

    /// <summary>
    /// Adds parentNode's children to _nodes and, unless isRoot is set, descends into each child
    /// before moving to the next sibling.
    /// </summary>
    public void NextDepth(IDbConnection connection, IDbTransaction transaction, StringBuilder sql, Node parentNode, int depth, int maxDepth, bool isRoot)
    {
        // Any exception ends this call silently, and nodes already added stay in _nodes.
        try
        {
            if (_nodeCount > _settings.MaxNodeCount)
            {
                return;
            }

            var childUrlsSql = new StringBuilder();
            childUrlsSql.Append(sql);
            childUrlsSql.Append(@" WHERE u.ParentUrlHash = @ParentUrlHash AND u.UrlType = 0 AND u.CrawlStatus = 1 AND u.ContentType = 1  AND u.FoundInCrawl = 1 AND u.UrlSource IN (1, 2) AND u.UrlHash <> u.ParentUrlHash");

            var internalPages = connection.Query<InternalPage>(childUrlsSql.ToString(),
                new
                {
                    Depth = depth,
                    ParentUrlHash = parentNode.urlHash,
                    IndexableStatus = IndexableStatus.Indexable
                }, transaction).ToArray();

            if (!internalPages.Any())
            {
                return;
            }

            // The cap depends on the parent's depth: 50 for depths 1 to 5 and 10 otherwise, so a
            // root stored at depth 0 keeps only its 10 highest-ranked children.
            if (_settings.SampleData)
            {
                var maxSampled = parentNode.depth switch
                {
                    1 => 50,
                    2 => 50,
                    3 => 50,
                    4 => 50,
                    5 => 50,
                    6 => 10,
                    7 => 10,
                    8 => 10,
                    9 => 10,
                    10 => 10,
                    _ => 10
                };

                // OrderByDescending is stable, so pages with equal UrlRank keep their query order.
                internalPages = internalPages.OrderByDescending(u => u.UrlRank).Take(maxSampled).ToArray();
            }

            foreach (var internalPage in internalPages)
            {
                _nodeCount++;

                var node = new Node();
                node.id = internalPage.Id;
                node.urlHash = internalPage.UrlHash;
                node.parentUrlHash = parentNode.urlHash;
                node.name = internalPage.Title;
                node.value = internalPage.Url;
                node.depth = internalPage.Depth;
                node.urlFile = internalPage.UrlFile;
                node.urlPath = internalPage.UrlPath;
                node.header1 = internalPage.Header1;
                node.header2 = internalPage.Header2;
                node.followedLinks = internalPage.FollowInlinkCount;
                node.linkingUrlPercentile = internalPage.FollowedInlinkUrlPercentile;
                node.percentageOfLinkingUrls = Percentage(internalPage);
                node.uniqueFollowedLinks = internalPage.FollowedInlinkUrlCount;
                node.title = internalPage.Title;
                node.parentUrl = internalPage.ParentUrl;
                node.urlRank = internalPage.UrlRank;
                node.childrenUrls = internalPage.Children;
                node.indexable = (internalPage.IndexableStatus == IndexableStatus.Indexable);
                node.indexableStatus = internalPage.IndexableStatus;
                node.crawlStatus = internalPage.CrawlStatus;

                _nodes.Add(node);

                // The node is added before this check, so with MaxNodeCount 100 the root makes the
                // count 1 and the list stops at 101 nodes.
                if (_nodeCount > _settings.MaxNodeCount)
                {
                    break;
                }

                if (isRoot)
                {
                    continue;
                }

                // internalPage.Depth comes from the row, not from the depth argument, so a stored
                // depth beyond maxDepth stops descent.
                if (internalPage.Depth > maxDepth)
                {
                    continue;
                }

                if (internalPage.Children <= 0)
                {
                    continue;
                }

                // The child depth is depth + 1 from this call, not the child's stored Depth.
                NextDepth(connection, transaction, sql, node, depth + 1, maxDepth, false);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Rounds the percentile down to a multiple of 10, so 100 gives 100, 47 gives 40, 90 to 99 give
    /// 90, and anything below 10, negatives included, gives 1.
    /// </summary>
    private static int Percentage(InternalPage page)
    {
        var rank = page.FollowedInlinkUrlPercentile;

        if (rank == 100)
        {
            return 100;
        }

        if (rank >= 90)
        {
            return 90;
        }

        if (rank >= 80)
        {
            return 80;
        }

        if (rank >= 70)
        {
            return 70;
        }

        if (rank >= 60)
        {
            return 60;
        }

        if (rank >= 50)
        {
            return 50;
        }

        if (rank >= 40)
        {
            return 40;
        }

        if (rank >= 30)
        {
            return 30;
        }

        if (rank >= 20)
        {
            return 20;
        }

        if (rank >= 10)
        {
            return 10;
        }

        return 1;
    }
}
