/*
 * Carries a score and a set of integer tallies as a mutable record; it computes nothing, and
 * record equality compares every property, the obsolete ones included.
 */
using System;

namespace Dalrotix.Core.Hints;

public sealed record HintScoreResults
{
    public int Score { get; set; }

    // Counts
    public int Issues { get; set; }
    public int PotentialIssues { get; set; }
    public int Opportunities { get; set; }

    /// <summary>
    /// Marked obsolete with no message, so code that uses it still builds.
    /// </summary>
    [Obsolete]
    public int Diagnostics { get; set; }
    [Obsolete]
    public int Insights { get; set; }

    public int Passes { get; set; }

    // Classifications
    public int Critical { get; set; }
    public int High { get; set; }
    public int Medium { get; set; }
    public int Low { get; set; }

    // Other
    public int Ignored { get; set; }
    public int IgnoredTriggered { get; set; }
    public int Sections { get; set; }
}
