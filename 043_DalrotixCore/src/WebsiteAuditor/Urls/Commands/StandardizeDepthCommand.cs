/*
 * Builds a tree of the crawled site's folder paths, giving each path a folder depth and a count of
 * direct child folders, and stores one row per tree node in UrlResourcePath. Execute reads the
 * distinct paths and AddNode inserts each one under its parent folder, adding missing ancestors
 * first. Find locates parents with the help of the _parentNodes cache, and Traverse flattens the
 * tree for the insert. The work is skipped entirely when UrlResourcePath already has rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Serilog;
using Serilog.Context;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Commands;

public class StandardizeDepthCommand : ProcessDatabaseCommand
{
    readonly WebsiteAuditCrawl _websiteAuditCrawl;
    readonly Uri _rootUri;
    /// <summary>
    /// Maps a path to its node and is filled both when AddNode creates a node and when Find locates
    /// one. AddNode also uses it to ignore a path added twice. Keys compare ordinally, so paths
    /// that differ only in case are separate folders.
    /// </summary>
    readonly IDictionary<string, Node> _parentNodes = new Dictionary<string, Node>(StringComparer.Ordinal);

    public StandardizeDepthCommand(WebsiteAuditCrawl websiteAuditCrawl, Action<string, int, int, int> message, CancellationToken cancellationToken) : base(message, cancellationToken)
    {
        _websiteAuditCrawl = websiteAuditCrawl;
        var parsedUrl = UriHelper.TryCreate(_websiteAuditCrawl.Url);
        // Only the scheme and host of the crawl URL are kept, as the base passed with each path to
        // UriHelper.TryCreate in AddNode.
        this._rootUri = UriHelper.TryCreate(parsedUrl.Scheme + "://" + parsedUrl.Host);
    }

    public override void Execute(IDatabaseSession databaseSession)
    {
        var count = ExecuteScalar<int>(databaseSession, "SELECT COUNT(0) FROM UrlResourcePath");
        if (count > 0)
            return;

        // load *all* folder paths
        // do not filter by HTMLPage, as robots.txt, for example, still needs to be put *somewhere*
        var folderPaths = Query<string>(databaseSession, @"SELECT UrlPath
                                              FROM UrlResource
                                              WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND FoundInCrawl = 1 AND Depth > 0 AND IsSubdomain = 0
                                              GROUP BY UrlPath
                                              ORDER BY UrlPath", new { }).ToList();

        // GROUP BY returns each path once, and ORDER BY puts a folder ahead of paths that extend
        // it, such as /a/ before /a/b/, so parents are normally in the tree before their children.
        if (!folderPaths.HasItems())
            return;

        SendMessage("Analysing URL folder depths", 0, folderPaths.Count);

        var root = new Node();
        root.UrlPath = "/";
        root.Depth = 0;

        // The loop starts at index 1, so the first path in sort order is not added; root already
        // represents "/". Progress is reported after each path.
        for (var i = 1; i < folderPaths.Count; i++)
        {
            var urlPath = folderPaths[i];
            AddNode(root, urlPath);

            ThrowIfCancellationRequested();

            SendMessage($"Analysed {i} URL folder depths", i, folderPaths.Count);
        }

        // The rows are built as the insert enumerates them. The root row carries UrlHash 0 because
        // its hash is never set.
        var urlResourcePaths = Traverse(root).Select(node => new UrlResourcePath
        {
            Depth = node.Depth,
            Children = node.Children.Count,
            UrlPath = node.UrlPath,
            UrlHash = node.UrlHash
        });

        // save the "UrlResourcePath" table
        Execute(databaseSession, "DELETE FROM UrlResourcePath");
        Execute(databaseSession, "INSERT INTO UrlResourcePath (UrlPath, Depth, Children, UrlHash) VALUES (@UrlPath, @Depth, @Children, @UrlHash)", urlResourcePaths);
        Execute(databaseSession, "CREATE INDEX IF NOT EXISTS index_UrlResourcePath_UrlPath on UrlResourcePath (UrlPath)");

        SendMessage("Completed analysing URL folder depths", folderPaths.Count, folderPaths.Count);
    }

    /// <summary>
    /// Walks the tree in preorder with an explicit stack, so deep trees cause no recursion.
    /// Children are pushed in list order and so come out last-first, which means rows are not
    /// sorted by path.
    /// </summary>
    public static IEnumerable<Node> Traverse(Node root)
    {
        var stack = new Stack<Node>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            Node current = stack.Pop();
            yield return current;
            for (var i = 0; i < current.Children.Count; i++)
            {
                var child = current.Children[i];
                stack.Push(child);
            }
        }
    }

    /// <summary>
    /// Trims the trailing slash and splits off the last segment to get the parent folder: "/a/b/"
    /// gives "/a/b", last segment "b" and parent "/a/". If "/a/" is not yet in the tree, AddNode
    /// first adds it under root at depth 1, then retries "/a/b/", which lands at depth 2.
    /// </summary>
    private void AddNode(Node node, string urlPath)
    {
        // Normalise the url path
        var url = urlPath.TrimEnd('/');

        var parts = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return;

        var currentFolder = parts[^1];
        var parentFolder = url[..^currentFolder.Length];
        var childNode = Find(node, parentFolder);
        if (childNode != null)
        {
            // A path already added is ignored, so a duplicate does not create a second node.
            if (_parentNodes.ContainsKey(urlPath))
                return;

            var hash = UriHelper.UriHash(UriHelper.TryCreate(urlPath, _rootUri), false);
            Node n = new Node{ UrlPath = urlPath, UrlHash = hash, Depth = childNode.Depth + 1 };
            _parentNodes.Add(urlPath, n);
            childNode.Children.Add(n);
        }
        else
        {
            AddNode(node, parentFolder);
            // The retry happens only if the parent was placed. For a path such as "a/b", the chain
            // ends at an empty parent that adds nothing, so the recursion stops and the path stays
            // out of the tree.
            if (Find(node, parentFolder) != null)
                AddNode(node, urlPath);
        }
    }

    /// <summary>
    /// Depth first search
    /// </summary>
    Node Find(Node node, string url)
    {
        // Checks the node itself, then the cache, then its children depth first. A hit below this
        // node is cached under the searched path, so later lookups skip the search.
        if (string.Equals(node.UrlPath, url, StringComparison.Ordinal))
            return node;

        if(_parentNodes.TryGetValue(url, out var value))
            return value;

        for (var i = 0; i < node.Children.Count; i++)
        {
            var child = node.Children[i];
            var n = Find(child, url);
            if (n != null)
            {
                _parentNodes.Add(url, n);
                return n;
            }
        }

        return null;
    }
}

/// <summary>
/// One folder in the tree. Children holds only direct subfolders, and their count becomes the row's
/// Children value; Depth is the parent's Depth plus one.
/// </summary>
public class Node
{
    public Node()
    {
        Children = new List<Node>();
    }

    public int Depth { get; set; }

    public string UrlPath { get; set; }

    [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.LongToStringConverter))]
    public long UrlHash { get; set; }

    public List<Node> Children { get; set; }
}
