using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Globalization;
using System.Text.Json.Serialization;
using Dalrotix.Common.Extensions;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

/// <summary>
/// Loads the crawled site as a tree rooted at the depth-0 page. If no crawled page qualifies, or no
/// root row exists, it returns an empty node rather than null.
/// </summary>
public sealed class TreeMapQuery : IDatabaseQuery<TreeMapQuery.TreeMapNode>
{
    public TreeMapNode Execute(IDbConnection connection, IDbTransaction transaction)
    {
        string sql;

        // This count only decides whether to go on. Any non-zero value continues to the root
        // lookup.
        var count = connection.ExecuteScalar<int>(
            "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND FoundInCrawl = 1");

        if (count == 0)
        {
            return new TreeMapNode();
        }

        // The root's missing title becomes 'No Title' in SQL. Child titles instead fall back to
        // their URL.
        sql = @"SELECT 
                                        u.Id as id, 
                                        u.Url as url, 
                                        CASE WHEN u.Title IS NULL THEN 'No Title' ELSE u.Title END as title,
                                        u.Urlhash as urlhash,
                                        u.CrawlStatus,
                                        u.IndexableStatus,
                                        u.HttpStatus as httpStatus,
                                        CASE WHEN u.Depth IS NULL THEN 0 ELSE u.Depth END as depth,
                                        (SELECT COUNT(0) FROM UrlResource uc WHERE uc.ParentUrlHash = u.UrlHash AND uc.UrlType = 0) as childrenCount
                                        FROM UrlResource u 
                                        WHERE u.UrlType = 0 AND u.Depth = 0 AND u.FoundInCrawl = 1 LIMIT 1";

        var root = connection
            .Query<TreeMapNode>(sql, transaction: transaction, buffered: true)
            .FirstOrDefault();

        if (root == null)
        {
            return new TreeMapNode();
        }

        // Only the root gets isRoot set; child nodes always keep false.
        root.isRoot = true;
        // The readable status strings are built from the integer columns after mapping. The SQL
        // selects CrawlStatus and IndexableStatus into the int properties, not the lower-case
        // string ones.
        root.indexableStatus = ((IndexableStatus)root.IndexableStatus).ToString().SplitCamelCase();
        root.crawlStatus = ((Dalrotix.Core.Crawler.CrawlStatus)root.CrawlStatus).ToString().SplitCamelCase();

        // Recursion starts at the root's children, and the root itself is never re-queried.
        NextDepth(connection: connection, 
            transaction: transaction, 
            node: root, 
            depth: 1, 
            2); // curently we set the query to retrieve 2 levels deep by default

        return root;
    }

    /// <summary>
    /// Fills node.children with the rows whose ParentUrlHash is node.urlHash, recursing into
    /// children that have children of their own.
    /// </summary>
    public void NextDepth(
        IDbConnection connection,
        IDbTransaction transaction,
        TreeMapNode node, 
        int depth, 
        int maxDepth)
    {
        // Any failure here is swallowed, and this node then has no children at all. Rows read
        // before the failure are dropped, because the list is only attached at the end.
        try
        {
            var sql = @"SELECT 
                                                            u.Id as id, 
                                                            u.Url as url, 
                                                            u.Title as title,
                                                            u.Urlhash as urlhash, 
                                                            u.CrawlStatus,
                                                            u.IndexableStatus,
                                                            u.HttpStatus as httpStatus,
                                                            u.Depth as depth,
                                                            (SELECT COUNT(0) FROM UrlResource uc WHERE uc.ParentUrlHash = u.UrlHash AND uc.UrlType = 0) as childrenCount
                                                            FROM UrlResource u 
                                                            WHERE u.ParentUrlHash = @ParentUrlHash AND u.UrlType = 0";

            var children = connection
                .Query<TreeMapNode>(
                    sql,
                    new
                    {
                        depth,
                        ParentUrlHash = node.urlHash,
                        IndexableStatus.Indexable
                    },
                    transaction: transaction,
                    buffered: true);

            if (children == null)
            {
                return;
            }

            var list = new List<TreeMapNode>();
            var childrenCountResult = 0;
            foreach (var child in children)
            {
                child.indexableStatus = ((IndexableStatus)child.IndexableStatus).ToString().SplitCamelCase();
                child.crawlStatus = ((Dalrotix.Core.Crawler.CrawlStatus)child.CrawlStatus).ToString().SplitCamelCase();

                // Children have no SQL fallback for a missing title, so a null or empty title
                // shows the URL instead.
                if (child.title.IsNullOrEmpty())
                {
                    child.title = child.url;
                }
                
                list.Add(child);
                
                // The stop test uses the stored page depth, not the depth argument. With maxDepth
                // 2, pages at depth 1 and 2 are expanded, so pages down to depth 3 are loaded but
                // depth-3 pages are not expanded. childrenCount > 0 avoids a query that would
                // return nothing.
                if (child.depth <= maxDepth && child.childrenCount > 0)
                {
                    NextDepth(connection, transaction, child,  depth + 1, maxDepth);
                }
                childrenCountResult++;
            }

            // A node with no children keeps children as null rather than an empty list.
            if (childrenCountResult > 0)
            {
                node.children = list;
            }
               
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// One tree entry, filled by Dapper from the column aliases above and serialised with these
    /// lower-case names.
    /// </summary>
    public sealed record TreeMapNode
    {
        /// <summary>
        /// Gets the ID of the <see cref="T:global::Dalrotix.Core.WebsiteAuditor.Links.Query.TreeMapQuery.TreeMapNode" /> record.
        /// </summary>
        public long id { get; set; }

        /// <summary>
        /// Gets the hashed URL for the node.
        /// </summary>
        [JsonConverter(typeof(LongToStringConverter))]
        public long urlHash { get; set; }

        /// <summary>
        /// Gets the depth of the node.
        /// </summary>
        public int depth { get; set; }

        /// <summary>
        /// Gets the number of child nodes this node has.
        /// </summary>
        public int childrenCount { get; set; }

        /// <summary>
        /// Gets the flag whether the <see cref="T:global::Dalrotix.Core.WebsiteAuditor.Links.Query.TreeMapQuery.TreeMapNode" /> record represents the root node object.
        /// </summary>
        public bool isRoot { get; set; }

        /// <summary>
        /// Gets the URL address for the node.
        /// </summary>
        public string url { get; set; }

        /// <summary>
        /// Gets the content type for the node.
        /// </summary>
        public string contentType { get; set; }

        /// <summary>
        /// Gets the status of the URL.
        /// </summary>
        public string crawlStatus { get; set; }

        /// <summary>
        /// Gets the indexability status of the URL.
        /// </summary>
        public string indexableStatus { get; set; }

        /// <summary>
        /// These integer copies receive the raw status columns. The string properties above hold
        /// the display text derived from them.
        /// </summary>
        public int IndexableStatus { get; set; }
        public int CrawlStatus { get; set; }

        /// <summary>
        /// Gets the HTTP status code which corresponds to the URL.
        /// </summary>
        public int httpStatus { get; set; }

        /// <summary>
        /// Gets the title of the node.
        /// </summary>
        public string title { get; set; }

        /// <summary>
        /// Gets the collection of child nodes for the node.
        /// </summary>
        public List<TreeMapNode> children { get; set; }
    }
}
