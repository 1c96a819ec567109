/*
 * Builds an in-memory directed graph of URL hashes from Link rows flagged HasLinkEquity = 1. Each
 * row adds an edge from its ParentUrlHash node to its HrefHash node. The constructor loads
 * everything at once, reading rowid windows of 200000 and reporting progress through an optional
 * callback as (text, percent, current, total). Once it returns, NodeGraph holds every node keyed
 * by hash. Dispose clears and nulls it.
 */
using System.Text.Json.Serialization;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Links;

public sealed class LinkEquityGraph : IDisposable
{
    private readonly IProcessDatabaseSession _processDatabaseSession;
    /// <summary>
    /// Optional progress callback; every call goes through ?.Invoke, so null is accepted.
    /// </summary>
    private readonly Action<string, int, int, int> _message;
    
    public IDictionary<long, LinkEquityNode> NodeGraph { get; private set; } 

    public LinkEquityGraph(IProcessDatabaseSession processDatabaseSession, Action<string, int, int, int> message)
    {
        _processDatabaseSession = processDatabaseSession;
        _message = message;
        
        NodeGraph = new Dictionary<long, LinkEquityNode>();
        
        GetLinkNodes();
    }
    
    private void GetLinkNodes()
    {
        var currentCount = 0;
        
        // totalCount counts raw rows and is used only for the progress text and percentages.
        var totalCount = _processDatabaseSession.Query(
            (connection, transaction) => connection.ExecuteScalar<int>("SELECT COUNT(0) FROM Link WHERE HasLinkEquity = 1"));
        var displayText = $"Building link graph for {totalCount} links";
        
        _message?.Invoke(displayText, 0, 0, totalCount);
            
        var maxId = _processDatabaseSession.Query(
            (connection, transaction) => connection.ExecuteScalar<int>(
                "SELECT MAX(rowid) FROM Link WHERE HasLinkEquity = 1")
        );
            
        var minId = _processDatabaseSession.Query(
            (connection, transaction) => connection.ExecuteScalar<int>(
                "SELECT MIN(rowid) FROM Link WHERE HasLinkEquity = 1")
        );

        var interval = 200000;
        var endId = minId + interval;
        
        // Windows are half-open [minId, minId + 200000). The loop ends only on an empty window
        // whose end passes maxId. With rowids 1 to 450000 it reads [1,200001), [200001,400001) and
        // [400001,600001), then finds [600001,800001) empty with 800001 > 450000 and stops. An
        // empty window inside the range, from a rowid gap, just moves on.
        while (true)
        {        
            // Copies of the bounds are captured by the query lambda, because minId and endId are
            // advanced right after it runs.
            var id = minId;
            var paginationEndId = endId;
            
            var links = _processDatabaseSession.Query(
                (connection, transaction) =>
                {
                    // GROUP BY removes duplicate href/parent pairs only within one window. The
                    // same pair found in two windows adds the edge twice to both lists.
                    var sqlStatement = $"""
                                        SELECT l.HrefHash, l.ParentUrlHash 
                                        FROM Link l 
                                        WHERE l.rowid >= {id} AND l.rowid < {paginationEndId} AND l.HasLinkEquity = 1
                                        GROUP BY l.HrefHash, l.ParentUrlHash
                                        LIMIT {interval}
                                        """;
                    
                    return connection.Query<LinkNode>(
                            sqlStatement,
                            buffered: true)
                        .ToList();
                });
            
            minId = endId;
            endId = minId + interval;

            if (links.HasItems())
            {
                foreach (var link in links)
                {
                    var linkHrefHash = link.HrefHash;
                    LinkEquityNode hrefLinkEquityNode = null;
                    // Each hash maps to a single shared node, created on first sight, so a URL
                    // seen as both target and parent is one node. A self-link puts the node in its
                    // own inbound and outbound lists.
                    if (NodeGraph.ContainsKey(linkHrefHash)) hrefLinkEquityNode = NodeGraph[linkHrefHash];
                    if (hrefLinkEquityNode == null)
                    {
                        hrefLinkEquityNode = new LinkEquityNode(linkHrefHash);
                        NodeGraph.Add(linkHrefHash, hrefLinkEquityNode);
                    }
                    
                    var linkParentUrlHash = link.ParentUrlHash;
                    LinkEquityNode parentLinkEquityNode = null;
                    if (NodeGraph.ContainsKey(linkParentUrlHash)) parentLinkEquityNode = NodeGraph[linkParentUrlHash];
                    if (parentLinkEquityNode == null)
                    {
                        parentLinkEquityNode = new LinkEquityNode(linkParentUrlHash);
                        NodeGraph.Add(linkParentUrlHash, parentLinkEquityNode);
                    }

                    hrefLinkEquityNode.InboundNodes.Add(parentLinkEquityNode);
                    parentLinkEquityNode.OutboundNodes.Add(hrefLinkEquityNode);
                }
                
                // Progress uses grouped pairs against the raw row count. With total 500000 and a
                // first batch of 200000 this gives 40. Grouping can keep it below 100 until the
                // final message sends 100.
                var percentComplete = Math.Round((decimal) (currentCount + links.Count) / totalCount * 100, 0, MidpointRounding.AwayFromZero);
                
                currentCount += links.Count;
                
                _message?.Invoke(displayText, (int) percentComplete, currentCount, totalCount);

                links.Clear();
                links = null;
            }
            else if (paginationEndId > maxId)
            {
                break;
            }
        }
        
        _message?.Invoke($"Finished {displayText}", 100, totalCount, totalCount);
    }

    /// <summary>
    /// Dapper maps the selected HrefHash and ParentUrlHash columns onto this row type by name. The
    /// JsonConverter attributes only affect System.Text.Json serialization.
    /// </summary>
    private class LinkNode
    {
        [JsonConverter(typeof(LongToStringConverter))]
        public long HrefHash { get; set; }
        
        [JsonConverter(typeof(LongToStringConverter))]
        public long ParentUrlHash { get; set; }
    }

    public void Dispose()
    {
        // After this, NodeGraph is null rather than empty, so it must not be read after disposal.
        NodeGraph?.Clear();
        NodeGraph = null;
    }
}
