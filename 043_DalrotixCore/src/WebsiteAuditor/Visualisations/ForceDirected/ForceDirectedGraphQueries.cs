/*
 * Builds a tree of a crawled site's directories under a chosen root page and returns it as a flat
 * list of nodes plus parent-to-child links for a force-directed graph. Execute loads the root page
 * and every directory path under it, grows a tree with AddNode, then lets Traverse fill each
 * directory node with page data through SetNodeData. The tree is flattened by AddNodes and
 * de-duplicated by URL hash, and links are drawn from each node's parentUrlHash. Shared instance
 * state (the node count, dictionary, root node and root path) is built up during one Execute call,
 * so an instance serves a single execution.
 */
using System.Data;
using System.Text;
using System.Text.Json.Serialization;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Visualisations.ForceDirected;

/// <summary>
/// Directory nodes start as placeholders copied from their parent page and are overwritten once a
/// matching crawled page is found; the node count is held near MaxNodeCount throughout.
/// </summary>
public sealed class ForceDirectGraphDirectoryNodesQuery(WebsiteAuditCrawl websiteAuditCrawl, ForceDirectedSettings settings)
    : IDatabaseQuery<Graph>
{
    private readonly WebsiteAuditCrawl _websiteAuditCrawl = websiteAuditCrawl;
    private readonly ForceDirectedSettings _settings = settings;

    private Graph _graph = null!;
    
    private Node _rootNode = null!;
    /// <summary>
    /// Scheme and host of the crawl URL, used as the base for turning relative directory paths into
    /// absolute URIs before hashing.
    /// </summary>
    private readonly Uri? _rootUri = UriHelper.TryCreate(UriHelper.TryCreate(websiteAuditCrawl.Url).Scheme + "://" + UriHelper.TryCreate(websiteAuditCrawl.Url).Host);
    /// <summary>
    /// Counts nodes created by AddNode and NextDepth, plus the root; compared against MaxNodeCount
    /// by every step that can add or fill nodes.
    /// </summary>
    private int _nodeCount;
    /// <summary>
    /// Path plus file of the root page, or "/" when both are "/"; used as the directory prefix and
    /// as Find's last fallback.
    /// </summary>
    private string _rootUrlPath;
    /// <summary>
    /// Flat depth-first list filled by AddNodes and cleared once the graph nodes are copied out.
    /// </summary>
    private List<Node> _nodes;
    /// <summary>
    /// Keyed by directory path, except the root, which is keyed by its full URL; set to null at the
    /// end of Execute, so calling Execute again on the same instance throws.
    /// </summary>
    private Dictionary<string, Node> _nodeDictionary = new(StringComparer.Ordinal);

    public Graph Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // this drastically speeds things up.
        connection.Execute(
            @"CREATE INDEX IF NOT EXISTS index_UrlResource_ForceDirectGraphDirectoryNodes6 on UrlResource (UrlType, CrawlStatus, ContentType, FoundInCrawl, UrlSource)",
            transaction: transaction);
        
        // The leading UrlPath column matches the per-path LIKE lookups in SetNodeData and
        // NextDepth; the first index matches the filter of the AvailableUrls count.
        connection.Execute(
            @"CREATE INDEX IF NOT EXISTS index_UrlResource_ForceDirectGraphDirectoryNodesIndexableStatus6 on UrlResource (UrlPath, UrlType, CrawlStatus, ContentType, FoundInCrawl, UrlSource)",
            transaction: transaction);
        
        _graph = new Graph();
        var queryBuilder = new StringBuilder();
        // This select list has no WHERE clause because SetNodeData and NextDepth append their own.
        queryBuilder.Append(@"SELECT
            u.Id,
            u.Url,
            u.UrlFile,
            u.UrlPath,
            u.UrlHash,
            u.Title,
            u.Header1,
            u.Header2,
            u.ParentUrl,
            CASE WHEN u.Depth IS NULL THEN 0 ELSE u.Depth END as Depth,
            u.InternalFollowedInlinkUrlPercentile as UrlRank,
            u.InternalFollowInlinkCount as FollowInlinkCount,
            u.InternalFollowedInlinkUrlCount as FollowedInlinkUrlCount,
            u.CrawlStatus,
            u.IndexableStatus");

        queryBuilder.Append(" FROM UrlResource u ");

        // A separate builder keeps queryBuilder free of the root's WHERE clause so it can be
        // handed to Traverse.
        var sql = new StringBuilder(); 
        sql.Append(queryBuilder);
        
        // A UrlId of 0 selects the page flagged as root; any other value selects that page by Id.
        if (_settings.UrlId == 0)
        {
            sql.Append("WHERE u.IsRoot = 1");
        }
        else
        {
            sql.Append("WHERE u.Id = @Id");
        }
        sql.Append(" LIMIT 1");

        var root = connection.Query<InternalPage>(sql.ToString(), new { Id = _settings.UrlId, IndexableStatus = IndexableStatus.Indexable }, transaction).FirstOrDefault();
        // With no root page the graph comes back with null nodes and links and TotalUrls of 0.
        if (root == null) return _graph;

        // Path "/" with file "/" would otherwise join to "//"; path "/blog/" with file "post"
        // gives "/blog/post".
        _rootUrlPath = string.Equals(root.UrlFile, "/", StringComparison.Ordinal) &&
                       string.Equals(root.UrlPath, "/", StringComparison.Ordinal)
            ? "/"
            : root.UrlPath + root.UrlFile;

        // The prefix match pulls every directory under the root path, and ordering by UrlPath puts
        // "/blog/" before "/blog/2020/", so AddNode usually finds a directory's parent already in
        // the tree.
        var directoryNodes = connection
            .Query<UrlResourcePath>(
                sql: "SELECT UrlPath, Depth, Children, UrlHash FROM UrlResourcePath WHERE UrlPath LIKE @UrlPath ORDER BY UrlPath",
                param: new { UrlPath = _rootUrlPath + "%" },
                transaction: transaction,
                buffered: true);

        _nodes = [];
        _graph.links = [];
        // The root is depth 0 and keeps parentUrlHash 0, so no link ever points to it.
        _rootNode = new Node
        {
            id = root.Id,
            urlHash = UriHelper.TryCreate(root.Url).UriHash(),
            name = root.Title,
            value = root.Url,
            depth = 0,
            urlFile = root.UrlFile,
            urlPath = root.UrlPath,
            header1 = root.Header1,
            header2 = root.Header2,
            followedLinks = root.FollowInlinkCount,
            linkingUrlPercentile = root.FollowedInlinkUrlPercentile,
            uniqueFollowedLinks = root.FollowedInlinkUrlCount,
            title = root.Title,
            parentUrl = root.ParentUrl,
            urlRank = root.UrlRank,
            childrenUrls = root.Children,
            indexable = root.IndexableStatus == IndexableStatus.Indexable,
            indexableStatus = root.IndexableStatus,
            crawlStatus = root.CrawlStatus,
            isRoot = true
        };

        // Find reaches the root through _rootUrlPath, since this key is the full URL rather than a
        // path.
        _nodeDictionary.Add(_rootNode.value, _rootNode);
        _nodeCount++;

        if (directoryNodes.HasItems())
        {
            foreach (var item in directoryNodes)
            {
                // The root's own path is skipped so it is not added as its own child. Directories
                // stop at the node limit, so the count stays within it and Traverse fills them.
                if (!string.Equals(item.UrlPath, _rootUrlPath, StringComparison.Ordinal) &&
                    item.Depth <= _settings.MaxDepth && _nodeCount < _settings.MaxNodeCount)
                {
                    AddNode(_rootNode, item.UrlPath);
                }
            }

            // Runs only when directories exist; it replaces each directory's placeholder data with
            // a crawled page where one is found.
            Traverse(connection, transaction, queryBuilder, _rootNode, _settings.MaxDepth);
        }
        
        // build up the _graph.nodes
        AddNodes(_rootNode);

        // add the root node to the start of the _nodes list
        _nodes.Insert(0, _rootNode);

        // aggregate nodes (no duplicates in _graph.nodes)
        var seenNodes = new HashSet<long>(_nodes.Count);
        // The first node with a given urlHash in depth-first order is kept; later duplicates are
        // dropped.
        _graph.nodes = new List<Node>(_nodes.Count);
        foreach (var node in _nodes)
            if (seenNodes.Add(node.urlHash))
                _graph.nodes.Add(node);

        // pre-build hash lookup set (cheaper than Any() per node)
        var nodeHashSet = new HashSet<long>(_graph.nodes.Count);
        foreach (var n in _graph.nodes)
            nodeHashSet.Add(n.urlHash);

        // create links between all the parent children relationships
        foreach (var node in _graph.nodes)
        {
            // Children are emptied so the returned graph is flat; the hierarchy survives only in
            // links, which is why flattening must happen before this loop.
            node.children = [];
            // A link is made only when the parent hash is set, differs from the node's own and
            // belongs to a node that survived de-duplication.
            if (node.parentUrlHash != 0 && node.urlHash != node.parentUrlHash &&
                nodeHashSet.Contains(node.parentUrlHash))
            {
                var link = new Link
                {
                    source = node.parentUrlHash,
                    target = node.urlHash
                };

                _graph.links.Add(link);
            }
        }

        _nodes.Clear();

        _graph.TotalUrls = _graph.nodes.Count;
        // Counts pages with the same filter SetNodeData uses, but across the whole crawl rather
        // than only under the root path.
        _graph.AvailableUrls = connection.ExecuteScalar<int>(
            "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND FoundInCrawl = 1 AND UrlSource IN (1, 2) AND IsSubdomain = 0",
            transaction: transaction);

        _nodeDictionary.Clear();
        _nodeDictionary = null;
        
        return _graph;
    }

    /// <summary>
    /// Depth-first pre-order: each child is listed before its own descendants, and recursion depth
    /// equals tree depth.
    /// </summary>
    public void AddNodes(Node parentNode)
    {
        for (var i = 0; i < parentNode.children.Count; i++)
        {
            var child = parentNode.children[i];
            _nodes.Add(child);
            AddNodes(child);
        }
    }

    /// <summary>
    /// Post-order walk: a node's descendants are filled before the node itself, and siblings after
    /// the limit is passed are not visited.
    /// </summary>
    public void Traverse(IDbConnection connection, IDbTransaction transaction, StringBuilder sql, Node node,
        int maxDepth)
    {
        foreach (var child in node.children)
        {
            Traverse(connection, transaction, sql, child, _settings.MaxDepth);

            if (_nodeCount > _settings.MaxNodeCount)
                break;
        }

        // The root keeps its own page data; otherwise the "/" node always gets its data even when
        // over the limit.
        if (!node.isRoot && (string.Equals(node.urlPath, "/", StringComparison.Ordinal) || _nodeCount <= _settings.MaxNodeCount))
            SetNodeData(connection, transaction, sql, node, _settings.MaxDepth);
    }

    /// <summary>
    /// Fills one directory node from the first qualifying crawled page whose UrlPath matches the
    /// node's path.
    /// </summary>
    public void SetNodeData(IDbConnection connection, IDbTransaction transaction, StringBuilder sql, Node node,
        int maxDepth)
    {
        try
        {
            // Nodes beyond the depth limit keep the placeholder data copied from their parent in
            // AddNode; nodes at the limit are added, so they get their own data.
            if (_nodeCount > _settings.MaxNodeCount || node.depth > maxDepth)
                return;

            var query = new StringBuilder();
            query.Append(sql);
            // The path is passed without a wildcard, so this matches the directory's own pages;
            // with no ORDER BY, any one of them may come first.
            query.Append(
                " WHERE u.UrlPath LIKE @UrlPath AND u.UrlType = 0 AND u.CrawlStatus = 1 AND u.ContentType = 1 AND u.FoundInCrawl = 1 AND UrlSource IN (1, 2) AND IsSubdomain = 0");

            var urlNode = connection.QueryFirstOrDefault<InternalPage>(query.ToString(),
                new { UrlPath = node.urlPath },
                transaction);

            if (urlNode == null)
            {
                // The "/" node keeps the data copied from its parent when nothing matches.
                if (node.urlPath.Equals("/", StringComparison.Ordinal))
                    return;

                // A directory with no qualifying page is marked not crawled, and its value becomes
                // the copied URL with any trailing "/" removed and the path appended, so the
                // slashes do not double up.
                node.urlFile = "Not Crawled";
                node.crawlStatus = CrawlStatus.NotCrawled;
                node.value = node.value.TrimEnd('/') + node.urlPath;
                return;
            }

            // urlHash, parentUrlHash and depth are left alone, so the node still lines up with the
            // links built from the tree.
            node.id = urlNode.Id;
            node.name = urlNode.Title;
            node.title = urlNode.Title;
            node.value = urlNode.Url;
            node.urlFile = urlNode.UrlFile;
            node.urlPath = urlNode.UrlPath;
            node.header1 = urlNode.Header1;
            node.header2 = urlNode.Header2;
            node.followedLinks = urlNode.FollowInlinkCount;
            node.linkingUrlPercentile = urlNode.FollowedInlinkUrlPercentile;
            node.uniqueFollowedLinks = urlNode.FollowedInlinkUrlCount;
            node.parentUrl = urlNode.ParentUrl;
            node.urlRank = urlNode.UrlRank;
            node.childrenUrls = urlNode.Children;
            node.indexable = urlNode.IndexableStatus == IndexableStatus.Indexable;
            node.indexableStatus = urlNode.IndexableStatus;
            node.crawlStatus = urlNode.CrawlStatus;
        }
        catch (Exception)
        {
            // Not uncommon if user has dragged .sqlite file into the db folder so it doesn't upgrade
        }
    }

    /// <summary>
    /// Adds pages under parentNode as children, or refreshes existing nodes, until the depth or
    /// node limit is reached.
    /// </summary>
    public void NextDepth(IDbConnection connection, IDbTransaction transaction, StringBuilder sql, Node parentNode,
        int maxDepth)
    {
        try
        {
            // Using >= keeps new children at no more than maxDepth.
            if (_nodeCount > _settings.MaxNodeCount || parentNode.depth >= maxDepth)
                return;

            var query = new StringBuilder();
            query.Append(sql);
            query.Append(
                " WHERE u.UrlPath LIKE @UrlPath AND u.UrlType = 0 AND u.CrawlStatus = 1 AND u.ContentType = 1 AND u.FoundInCrawl = 1 AND UrlSource IN (1, 2) AND IsSubdomain = 0");

            var urlPath = string.Equals(parentNode.urlFile, "/", StringComparison.Ordinal) && string.Equals(parentNode.urlPath, "/", StringComparison.Ordinal) 
                ? "/" 
                : parentNode.urlPath + parentNode.urlFile;
            
            // The trailing "%" makes this a prefix match, so pages at any depth under the path are
            // returned, not only direct children.
            var children = connection.Query<InternalPage>(query.ToString(), new
                { UrlPath = urlPath + "%", ParentUrlHash = parentNode.urlHash, IndexableStatus = IndexableStatus.Indexable }, transaction, true);

            if (!children.HasItems()) return;

            // by default, we include childnodes from all URLs
            // when sampling, we exclude some of the nodes based on depth, taking only the top ones

            // exclude (sample data) with 2+ depths
            if (_settings.SampleData)
            {
                // Sampling keeps the highest-ranked rows: 50 when the parent is at depth 1 to 5,
                // and 10 for any other depth; e.g. a depth-7 parent with 300 rows keeps 10.
                var min = 50;
                switch (parentNode.depth)
                {
                    case 2 or 3 or 4 or 5:
                        min = 50;
                        break;
                    case 6 or 7 or 8 or 9 or 10:
                        min = 10;
                        break;
                    case 1:
                        break;
                    default:
                        min = 10;
                        break;
                }

                children = children.OrderByDescending(u => u.UrlRank).Take(min);
            }

            // The segment count sets the depth of new nodes, and the hash of the parent path links
            // them back to the parent.
            var urlSegments = urlPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var parentNodeHash = new UrlHashEntity { UrlHash = UriHelper.TryCreate(urlPath, _rootUri).UriHash() }.UrlHash;

            foreach (var c in children)
            {
                // we don't want duplicates
                if (c.Id == _rootNode.id || c.Id == parentNode.id)
                {
                    continue;
                }

                // The count rises for every remaining row, whether a node is found or created.
                _nodeCount++;
                var nodePath = c.UrlPath + c.UrlFile;
                var existingNode = Find(parentNode, nodePath);

                // we don't want to overwrite parentNode, which is a path from the root to this node
                var addNewNode = true;
                // Despite its name, addNewNode ends up false only for a freshly created node, and
                // only such nodes are appended to the parent's children.
                if (existingNode == null)
                {
                    existingNode = new Node();
                    addNewNode = false;
                    existingNode.urlHash = UriHelper.TryCreate(c.Url).UriHash();
                    existingNode.parentUrlHash = parentNodeHash;
                    // For a parent path "/blog/post" the segments are "blog" and "post", so the
                    // child gets depth 3.
                    existingNode.depth = urlSegments.Length + 1;
                }

                existingNode.id = c.Id;
                existingNode.name = c.Title;
                existingNode.title = c.Title;
                existingNode.value = c.Url;
                existingNode.urlFile = c.UrlFile;
                existingNode.urlPath = c.UrlPath;
                existingNode.header1 = c.Header1;
                existingNode.header2 = c.Header2;
                existingNode.followedLinks = c.FollowInlinkCount;
                existingNode.linkingUrlPercentile = c.FollowedInlinkUrlPercentile;
                existingNode.uniqueFollowedLinks = c.FollowedInlinkUrlCount;
                existingNode.parentUrl = c.ParentUrl;
                existingNode.urlRank = c.UrlRank;
                existingNode.childrenUrls = c.Children;
                existingNode.indexable = c.IndexableStatus == IndexableStatus.Indexable;
                existingNode.indexableStatus = c.IndexableStatus;
                existingNode.crawlStatus = c.CrawlStatus;

                // add to dictionary
                if (!_nodeDictionary.ContainsKey(c.UrlPath))
                    _nodeDictionary.Add(c.UrlPath, existingNode);

                if (!addNewNode)
                    parentNode.children.Add(existingNode);

                // ReSharper disable once InvertIf
                if (_nodeCount > _settings.MaxNodeCount)
                    break;
            }
        }
        catch (Exception)
        {
            // Not uncommon if user has dragged .sqlite file into the db folder so it doesn't upgrade
        }
    }

    /// <summary>
    /// Adds a placeholder node for urlPath under its parent directory; e.g. "/blog/2020/" trims to
    /// "/blog/2020", its last segment is "2020" and its parent path is "/blog/".
    /// </summary>
    private void AddNode(Node node, string urlPath)
    {
        try
        {
            var trimmedUrl = urlPath.TrimEnd('/');

            var segments = trimmedUrl.Split('/', StringSplitOptions.RemoveEmptyEntries);

            // "/" and empty paths have no segments and add nothing.
            if (segments.Length == 0) return;

            var item = segments[^1];

            // The parent path keeps its trailing "/" because only the last segment is cut off.
            var parentPath = trimmedUrl.Substring(0, trimmedUrl.Length - item.Length);

            var parent = Find(node, parentPath);

            if (parent != null)
            {
                var urlUri = UriHelper.TryCreate(urlPath, _rootUri);
                // The new node copies the parent's page data as placeholders until SetNodeData
                // finds its own page.
                var childNode = new Node
                {
                    value = parent.value,
                    urlPath = urlPath,
                    depth = parent.depth + 1,
                    urlHash = urlUri.UriHash(),
                    parentUrlHash = parent.urlHash,
                    id = parent.id,
                    name = parent.name,
                    title = parent.title,
                    header1 = parent.header1,
                    header2 = parent.header2,
                    followedLinks = parent.followedLinks,
                    linkingUrlPercentile = parent.linkingUrlPercentile,
                    uniqueFollowedLinks = parent.uniqueFollowedLinks,
                    parentUrl = parent.parentUrl,
                    urlRank = parent.urlRank,
                    childrenUrls = parent.childrenUrls,
                    indexable = parent.indexable,
                    indexableStatus = parent.indexableStatus,
                    crawlStatus = parent.crawlStatus
                };

                parent.children.Add(childNode);
                _nodeCount++;
                // TryAdd keeps the first node registered for a path.
                _nodeDictionary.TryAdd(urlPath, childNode);
            }
            else
            {
                // When the parent is missing, this call adds the parent path (and any missing
                // ancestors) rather than urlPath itself.
                AddNode(node, parentPath);
            }
        }
        catch (Exception)
        {
            // Not uncommon if user has dragged .sqlite file into the db folder so it doesn't upgrade
        }
    }

    /// <summary>
    /// Only the node passed in is compared directly, with or without a trailing "/", so "/blog"
    /// matches a node whose path is "/blog/"; otherwise the exact dictionary key is tried, then the
    /// root path.
    /// </summary>
    private Node Find(Node node, string url)
    {
        if (url.EndsWith('/') && string.Equals(node.urlPath, url, StringComparison.Ordinal))
            return node;

        if (!url.EndsWith('/') && string.Equals(node.urlPath, url + "/", StringComparison.Ordinal))
            return node;

        if (_nodeDictionary.TryGetValue(url, out var result))
            return result;

        if (string.Equals(url, _rootUrlPath, StringComparison.Ordinal))
            return _rootNode;

        return null;
    }
}

/// <summary>
/// nodes and links stay null until Execute fills them; TotalUrls is the count of de-duplicated
/// nodes.
/// </summary>
public sealed class Graph
{
    public List<Node> nodes { get; set; }
    public List<Link> links { get; set; }
    public int TotalUrls { get; set; }
    public int AvailableUrls { get; set; }
}

/// <summary>
/// Rows are mapped by column name, so the aliases in the select list must match these property
/// names.
/// </summary>
public class InternalPage
{
    public long Id { get; set; }
    public string Url { get; set; }
    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHash { get; set; }
    [JsonConverter(typeof(LongToStringConverter))]
    public long ParentUrlHash { get; set; }
    public int Depth { get; set; }
    public string UrlFile { get; set; }
    public string UrlPath { get; set; }
    /// <summary>
    /// FollowedInlinkUrlPercentile, Children and ParentUrlHash are not in the select list used
    /// here, so these queries leave them at 0.
    /// </summary>
    public long FollowedInlinkUrlPercentile { get; set; }
    public long FollowInlinkCount { get; set; }
    public long FollowedInlinkUrlCount { get; set; }
    public long Children { get; set; }
    public int UrlRank { get; set; }
    public string ParentUrl { get; set; }
    public string Title { get; set; }
    public string Header1 { get; set; }
    public string Header2 { get; set; }
    public IndexableStatus IndexableStatus { get; set; }
    public CrawlStatus CrawlStatus { get; set; }
}

/// <summary>
/// source and target hold urlHash values of the parent and child nodes.
/// </summary>
public sealed class Link
{
    [JsonConverter(typeof(LongToStringConverter))]
    public long source { get; set; }
    [JsonConverter(typeof(LongToStringConverter))]
    public long target { get; set; }
}

/// <summary>
/// children is used only while the tree is being built; Execute empties it before the graph is
/// returned.
/// </summary>
public sealed class Node
{
    private long _urlHash;
        
    public Node()
    {
        children = [];
    }

    public bool isRoot { get; set; }
    public bool indexable { get; set; }
    
    [JsonConverter(typeof(JsonStringEnumMemberConverter<IndexableStatus>))]
    public IndexableStatus indexableStatus { get; set; }
    public long id { get; set; }
    public string name { get; set; } = string.Empty;
    public string value { get; set; } = string.Empty;
    
    /// <summary>
    /// Serves as the node's identity for de-duplication and for link endpoints.
    /// </summary>
    [JsonConverter(typeof(LongToStringConverter))]
    public long urlHash { 
        get 
        {
            return _urlHash;
        }
        set 
        {
            _urlHash = value;
        }
    }
    [JsonConverter(typeof(LongToStringConverter))]
    public long parentUrlHash { get; set; }
    public string urlFile { get; set; }
    public string urlPath { get; set; }
    public string header1 { get; set; } = string.Empty;
    public string header2 { get; set; } = string.Empty;
    public int depth { get; set; }
    public long percentageOfLinkingUrls { get; set; }
    public long linkingUrlPercentile { get; set; }
    public int urlRank { get; set; } // this is what is used for ordering
    public string parentUrl { get; set; }
    public long followedLinks { get; set; }
    public long uniqueFollowedLinks { get; set; }
    public long totalUrls { get; set; }
    public string title { get; set; } = string.Empty;
    public long childrenUrls { get; set; }
    public List<Node> children { get; set; }
    [JsonConverter(typeof(JsonStringEnumMemberConverter<CrawlStatus>))]
    public CrawlStatus crawlStatus { get; set; }
    public long totalNodes { get; set; }
    public bool queried { get; set; }
}
