/*
 * Collects validation results and derives every total and filtered view from the Results list each
 * time it is read, so the figures follow later additions to the list.
 */
namespace Dalrotix.Core.Hints.Validation;

public sealed class HintStatisticsValidationResults
{
    public List<HintStatisticsValidationResult> Results { get; init; } = [];

    public int TotalValidated => Results.Count(r => !r.Skipped);

    public int TotalPassed => Results.Count(r => r.Passed && !r.Skipped);

    public int TotalFailed => Results.Count(r => !r.Passed && !r.Skipped);

    public int TotalSkipped => Results.Count(r => r.Skipped);

    /// <summary>
    /// An errored result also fails Passed, so unless it is skipped it is counted both here and in
    /// TotalFailed.
    /// </summary>
    public int TotalErrors => Results.Count(r => r.Error != null);

    public IEnumerable<HintStatisticsValidationResult> FailedResults =>
        Results.Where(r => !r.Passed && !r.Skipped);

    public IEnumerable<HintStatisticsValidationResult> PassedResults =>
        Results.Where(r => r.Passed && !r.Skipped);

    public IEnumerable<HintStatisticsValidationResult> SkippedResults =>
        Results.Where(r => r.Skipped);

    public IEnumerable<HintStatisticsValidationResult> ErrorResults =>
        Results.Where(r => r.Error != null);

    /// <summary>
    /// Results with no Section are grouped under "Unknown". Keys compare ordinally, so sections
    /// that differ only in case stay in separate groups.
    /// </summary>
    public IDictionary<string, List<HintStatisticsValidationResult>> GroupBySection()
    {
        return Results
            .GroupBy(r => r.Section ?? "Unknown", StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => g.ToList(),
                StringComparer.Ordinal);
    }
}
