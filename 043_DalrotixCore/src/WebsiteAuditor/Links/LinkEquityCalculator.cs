/*
 * Computes a link-based rank for every crawled URL and writes it back to the database, all from
 * the constructor: building the object loads the graph, runs the scoring, saves the scores and
 * disposes the graph. Scores are recomputed in place until the summed change over a pass drops
 * below 0.001, then scaled so the top node gets 10. The message callback receives step text, a
 * percent, a step number and a step count, at 25, 50, 75 and 100 percent. The graph field is
 * shared by every step, and Dispose releases it when called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links;

public sealed class LinkEquityCalculator : IDisposable
{
    /// <summary>
    /// Weight on the summed inbound share; each pass sets a score to 0.85 plus this value times
    /// that sum.
    /// </summary>
    private const double Damping = 0.15;
    private LinkEquityGraph _linkEquityGraph;

    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    private readonly IProcessDatabaseSession _processDatabaseSession;
    private readonly Action<string, int, int, int> _message;
    private readonly CancellationToken _cancellationToken;

    public LinkEquityCalculator(
        WebsiteAuditCrawl websiteAuditCrawl,
        IProcessDatabaseSession processDatabaseSession,
        Action<string, int, int, int> message,
        CancellationToken cancellationToken)
    {
        _websiteAuditCrawl = websiteAuditCrawl;
        _processDatabaseSession = processDatabaseSession;
        _message = message;
        _cancellationToken = cancellationToken;

        Calculate();
    }

    private void Calculate()
    {
        _linkEquityGraph = new LinkEquityGraph(_processDatabaseSession, _message);

        // An empty graph reports 100 percent as step 1 of 1 and returns without iterating or
        // saving.
        if (_linkEquityGraph == null || _linkEquityGraph.NodeGraph == null || _linkEquityGraph.NodeGraph.Values.Count == 0)
        {
            _message?.Invoke("Calculating URL Rank", 100, 1, 1);
            return;
        }

        // Iterate returns early on cancellation, and SaveScores checks the token again, so a run
        // cancelled during saving keeps only the batches already written.
        Iterate();

        SaveScores();

        _linkEquityGraph.Dispose();
    }

    public void Iterate()
    {
        _message?.Invoke("Calculating URL Rank", 25, 1, 4);

        // Repeat until the total change of the scores converges
        double difference;
        do
        {
            difference = 0;

            // Iterate through the nodes
            foreach (var node in _linkEquityGraph.NodeGraph.Values)
            {
                if (_cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Scores are updated in place, so nodes later in the same pass already see this
                // pass's new scores for earlier nodes.
                node.LastScore = node.Score;
                var inboundSum = 0d;

                for (var i = 0; i < node.InboundNodes.Count; i++)
                {
                    var inboundNode = node.InboundNodes[i];
                    // Each inbound node passes on an equal share of its score per outbound link.
                    // For example, an inbound score of 1.0 with 2 outbound links adds 0.5, giving
                    // 0.85 + 0.15 × 0.5 = 0.925.
                    inboundSum += inboundNode.Score * (1d / inboundNode.OutboundNodes.Count);
                }

                node.Score = 0.85 + Damping * inboundSum;

                //calculate the page rank's difference
                difference += Math.Abs(node.Score - node.LastScore);
            }
        } while (difference >= 0.001);

        _message?.Invoke("Calculating URL Rank", 50, 2, 4);

        //scale the score to 0 - 10
        var maxScore = _linkEquityGraph.NodeGraph.Values.Max(n => n.Score);
        foreach (var node in _linkEquityGraph.NodeGraph.Values)
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Scales against the largest score and rounds to two places, with halves rounded away
            // from zero. A score of 0.925 with a maximum of 1.85 gives 5.00, and the top node gets
            // 10.
            node.LinkEquityScore = Math.Round(node.Score / maxScore * 10, 2, MidpointRounding.AwayFromZero);
        }
    }

    private void SaveScores()
    {
        _message?.Invoke("Calculating URL Rank", 75, 3, 4);

        var nodeToUpdate = new List<LinkEquityNode>();
        var index = 0;
        // Update the Link Equity Score in the UrlResource and Link tables
        foreach (var node in _linkEquityGraph.NodeGraph.Values)
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                return;
            }

            nodeToUpdate.Add(node);
            index++;
            // Flushes every 50,000 nodes. With 120,000 nodes, writes go out at 50,000 and 100,000,
            // and the call after the loop sends the remaining 20,000.
            if (index % 50000 == 0)
            {
                Update(nodeToUpdate);
                nodeToUpdate.Clear();
            }
        }

        Update(nodeToUpdate);
        nodeToUpdate.Clear();

        _message?.Invoke("Completed URL Rank Calculation", 100, 4, 4);
    }

    /// <summary>
    /// Writes one batch with three statements: the score onto the URL row, and onto Link rows where
    /// that URL is the target (HrefHash) or the referring page (ParentUrlHash).
    /// </summary>
    private void Update(List<LinkEquityNode> nodes)
    {
        _processDatabaseSession.Execute(
            $@"UPDATE UrlResource SET LinkEquityScore = @LinkEquityScore WHERE UrlHash = @UrlHash", nodes);

        _processDatabaseSession.Execute(
            $@"UPDATE Link SET HrefLinkEquityScore = @LinkEquityScore WHERE HrefHash = @UrlHash", nodes);

        _processDatabaseSession.Execute(
            $@"UPDATE Link SET ReferringUrlLinkEquityScore = @LinkEquityScore WHERE ParentUrlHash = @UrlHash", nodes);
    }

    /// <summary>
    /// Turns a processed/total count into a whole percent by truncation, so 1 of 3 gives 33; zero
    /// or negative counts report 0.
    /// </summary>
    protected void SendMessage(string message, int processed, int total)
    {
        var progress = 0;
        if (processed > 0 && total > 0)
            progress = (int)((decimal)processed / total * 100);

        _message?.Invoke(message, progress, processed, total);
    }

    public void Dispose()
    {
        _linkEquityGraph?.Dispose();
    }
}
