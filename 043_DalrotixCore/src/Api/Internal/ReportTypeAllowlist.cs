/*
 * Accepts report types made of one or more ASCII letters, digits, underscores or hyphens.
 */
using System.Text.RegularExpressions;

namespace Dalrotix.Core.Api.Internal;

public static partial class ReportTypeAllowlist
{
    [GeneratedRegex("^[a-zA-Z0-9_-]+$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex ValidPattern();

    /// <summary>
    /// Blank input is rejected before matching.
    /// </summary>
    public static bool IsValid(string reportType)
        => !string.IsNullOrWhiteSpace(reportType) && ValidPattern().IsMatch(reportType);
}
