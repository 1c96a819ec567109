/*
 * Holds the outcome of checking one hint statistic against a query count, with the hint's id,
 * variant and report section.
 */
namespace Dalrotix.Core.Hints.Validation;

public sealed record HintStatisticsValidationResult
{
    public string HintId { get; init; }

    public string PropertyName { get; init; }

    public IndexableVariant Variant { get; init; }

    public bool Passed => ExpectedCount == ActualCount && !Skipped && Error == null;

    public int ExpectedCount { get; init; }

    public int ActualCount { get; init; }

    /// <summary>
    /// Positive when the query found more rows than the statistic recorded: expected 5 and actual 7
    /// give 2.
    /// </summary>
    public int Difference => ActualCount - ExpectedCount;

    public string? Error { get; init; }

    public bool Skipped { get; init; }

    public string? SkipReason { get; init; }

    public string? Section { get; init; }

    public string? SubSection { get; init; }
}
