/*
 * After processing, recounts how many pages link to each parsed script and how many of those links
 * are fully wasted, then writes changed counts back to ParsedScript. Execute first writes the code
 * coverage members, then handles scripts in batches of 500. Each batch reads plain per-URL counts
 * from Resource and merged counts for scripts that have members, preferring the merged ones. Only
 * scripts whose counts differ are updated, and the in-memory objects are changed to match.
 */
using System.Collections.Concurrent;
using Dapper;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Frontend.Commands;

/// <summary>
/// Runs in the post-process step: counts incoming references to each discovered script.
/// </summary>
public sealed class UpdateScriptsCommand : ProcessDatabaseCommand
{
    private const int BatchSize = 500;

    private readonly ConcurrentDictionary<long, ParsedScript> _parsedScripts;

    public UpdateScriptsCommand(ConcurrentDictionary<long, ParsedScript> parsedScripts, Action<string, int, int, int> message, CancellationToken cancellationToken) : base(message, cancellationToken)
    {
        _parsedScripts = parsedScripts;
    }

    public override void Execute(IDatabaseSession databaseSession)
    {
        // With nothing discovered, no members are written and no queries run.
        if (_parsedScripts.IsEmpty)
        {
            return;
        }

        ThrowIfCancellationRequested();

        // Members are written before counting because MergedCoverageReferences reads them. A
        // failed write is only logged, and counting continues with the members that were written.
        if (!InsertCodeCoverageMembersCommand<ParsedScript>.Write(databaseSession, _parsedScripts.Values))
        {
            Logger.Warning("Code coverage members of {CoverageTable} not written before counting; merged rows count only their written members ({CoverageRowCount} rows)", nameof(ParsedScript), _parsedScripts.Count);
        }

        foreach (var batch in _parsedScripts.Values.Chunk(BatchSize))
        {
            ProcessBatch(databaseSession, batch);
        }
    }

    private void ProcessBatch(IDatabaseSession databaseSession, ParsedScript[] batch)
    {
        ThrowIfCancellationRequested();

        // The distinct URL hashes of the batch feed the IN list.
        var hashes = new HashSet<long>(batch.Length);
        foreach (var script in batch)
        {
            hashes.Add(script.UrlHash);
        }

        var updates = new List<ParsedScript>(batch.Length);

        Query(databaseSession, (readConnection, transaction) =>
        {
            // COUNT(1) counts every Resource row with the script's hash, so a page linking twice
            // counts twice. The wasted count includes only rows at 100 percent.
            var references = readConnection.Query<(long UrlHash, int IncomingReferences, int WastedIncomingReferences)>(
                """

                    SELECT
                        UrlHash,
                        COUNT(1) as IncomingReferences,
                        SUM(CASE WHEN WastedPercentage = 100 THEN 1 ELSE 0 END) as WastedIncomingReferences
                    FROM Resource
                    WHERE UrlHash IN @Hashes
                    GROUP BY UrlHash
                    """, new { Hashes = hashes }, transaction)
                .ToDictionary(x => x.UrlHash);

            var merged = MergedCoverageReferences.Count(readConnection, transaction, batch);
            foreach (var script in batch)
            {
                var (incoming, wasted) = (0, 0);
                // Merged counts win over plain ones: a script with members at (3, 1) merged and
                // (5, 2) plain gets (3, 1). A script found in neither result is reset to (0, 0).
                if (merged.TryGetValue(script, out var counts))
                {
                    (incoming, wasted) = counts;
                }
                else if (references.TryGetValue(script.UrlHash, out var count))
                {
                    (incoming, wasted) = (count.IncomingReferences, count.WastedIncomingReferences);
                }

                // Skip the writeback where the counts did not change.
                if (script.IncomingReferences == incoming && script.WastedIncomingReferences == wasted)
                {
                    continue;
                }

                // Updating the object keeps it in step with the row written below.
                script.IncomingReferences = incoming;
                script.WastedIncomingReferences = wasted;

                updates.Add(script);
            }
        });

        if (updates.Count > 0)
        {
            // Written by Id after the read callback returns, and only when at least one script
            // changed.
            Execute(databaseSession, "UPDATE ParsedScript SET IncomingReferences = @IncomingReferences, WastedIncomingReferences = @WastedIncomingReferences WHERE Id = @Id", updates);
        }
    }
}
