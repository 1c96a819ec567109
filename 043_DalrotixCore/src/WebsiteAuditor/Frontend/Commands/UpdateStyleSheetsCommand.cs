/*
 * After processing, recounts the incoming and wasted incoming references of each parsed stylesheet
 * and writes changed counts to ParsedStyleSheet. Code coverage members are inserted first, then
 * stylesheets are handled in batches of 1000. Each batch combines raw Resource row counts with
 * MergedCoverageReferences counts for stylesheets that have members. Stylesheet objects are
 * updated in place, and only those whose pair changed are written back.
 */
using System.Collections.Concurrent;
using Dapper;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Frontend.Commands;

/// <summary>
/// Runs in the post-process step: counts incoming references to each discovered stylesheet.
/// </summary>
public sealed class UpdateStyleSheetsCommand : ProcessDatabaseCommand
{
    private const int BatchSize = 1000;

    private readonly ConcurrentDictionary<long, ParsedStyleSheet> _parsedStyleSheets;

    public UpdateStyleSheetsCommand(ConcurrentDictionary<long, ParsedStyleSheet> parsedStyleSheets, Action<string, int, int, int> message, CancellationToken cancellationToken) : base(message, cancellationToken)
    {
        _parsedStyleSheets = parsedStyleSheets;
    }

    public override void Execute(IDatabaseSession databaseSession)
    {
        // With nothing discovered, no members are written and no queries run.
        if (_parsedStyleSheets.IsEmpty)
        {
            return;
        }

        ThrowIfCancellationRequested();

        // Merged counts read the member table, so members go in first. A false result is logged as
        // a warning, and counting continues.
        if (!InsertCodeCoverageMembersCommand<ParsedStyleSheet>.Write(databaseSession, _parsedStyleSheets.Values))
        {
            Logger.Warning("Code coverage members of {CoverageTable} not written before counting; merged rows count only their written members ({CoverageRowCount} rows)", nameof(ParsedStyleSheet), _parsedStyleSheets.Count);
        }

        // Chunk gives arrays of at most 1000, so 2500 stylesheets run as 1000, 1000 and 500.
        foreach (var batch in _parsedStyleSheets.Values.Chunk(BatchSize))
        {
            ProcessBatch(databaseSession, batch);
        }
    }

    private void ProcessBatch(IDatabaseSession databaseSession, ParsedStyleSheet[] batch)
    {
        ThrowIfCancellationRequested();

        // A set keeps the hashes distinct for the IN list.
        var hashes = new HashSet<long>(batch.Length);
        foreach (var styleSheet in batch)
        {
            hashes.Add(styleSheet.UrlHash);
        }

        var updates = new List<ParsedStyleSheet>(batch.Length);

        Query(databaseSession, (readConnection, transaction) =>
        {
            // These are plain counts over every Resource row for the hash, so duplicate links from
            // one page each count. The wasted count includes only rows whose WastedPercentage is
            // exactly 100.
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

            // Entities with members count like linked rows: see MergedCoverageReferences.
            var count = MergedCoverageReferences.Count(readConnection, transaction, batch);

            foreach (var styleSheet in batch)
            {
                var (incoming, wasted) = (0, 0);
                // Fallback order is merged result, then plain row, then zero. A stylesheet with no
                // members and no Resource rows gets (0, 0), clearing any earlier nonzero count.
                if (count.TryGetValue(styleSheet, out var merged))
                {
                    (incoming, wasted) = merged;
                }
                else if (references.TryGetValue(styleSheet.UrlHash, out var row))
                {
                    (incoming, wasted) = (row.IncomingReferences, row.WastedIncomingReferences);
                }

                // Skip the writeback where the counts did not change.
                if (styleSheet.IncomingReferences == incoming && styleSheet.WastedIncomingReferences == wasted)
                {
                    continue;
                }

                // The object is changed before the UPDATE so it matches the stored row.
                styleSheet.IncomingReferences = incoming;
                styleSheet.WastedIncomingReferences = wasted;

                updates.Add(styleSheet);
            }
        });

        if (updates.Count > 0)
        {
            // One statement keyed by Id covers the changed stylesheets and runs after the read
            // returns.
            Execute(databaseSession, "UPDATE ParsedStyleSheet SET IncomingReferences = @IncomingReferences, WastedIncomingReferences = @WastedIncomingReferences WHERE Id = @Id", updates);
        }
    }
}
