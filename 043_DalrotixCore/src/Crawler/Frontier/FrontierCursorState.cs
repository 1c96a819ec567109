/*
 * Immutable per-source cursor positions and counters for the frontier log.
 */
namespace Dalrotix.Core.Crawler.Frontier;

public readonly record struct FrontierCursorState(
    long DispatchedThroughId,
    long ReconciledThroughId,
    long AppendedCount,
    long DispatchedCount,
    long HtmlPendingCount
);
