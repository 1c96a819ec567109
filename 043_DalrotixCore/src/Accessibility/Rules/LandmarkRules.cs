/*
 * Defines the landmark rules: four top-level rules that each pass a role to TopLevelLandmarkRule,
 * a no-duplicate rule parameterised by role with three concrete subclasses, and a one-main rule.
 * The duplicate check works one document at a time. It collects visible candidates, by role
 * attribute or by tag name, and counts only those that pass Landmarks.IsTarget. The one-main check
 * looks across all documents at once, so one qualifying element suppresses every report.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>landmark-banner-is-top-level</summary>
internal sealed class LandmarkBannerIsTopLevelRule() : TopLevelLandmarkRule("banner");

/// <summary>landmark-complementary-is-top-level</summary>
internal sealed class LandmarkComplementaryIsTopLevelRule() : TopLevelLandmarkRule("complementary");

/// <summary>landmark-contentinfo-is-top-level</summary>
internal sealed class LandmarkContentinfoIsTopLevelRule() : TopLevelLandmarkRule("contentinfo");

/// <summary>landmark-main-is-top-level</summary>
internal sealed class LandmarkMainIsTopLevelRule() : TopLevelLandmarkRule("main");

/// <summary>
/// landmark-no-duplicate-banner, landmark-no-duplicate-contentinfo and
/// landmark-no-duplicate-main. The role is the only difference between them;
/// each document with more than one such landmark reports its first candidate.
/// </summary>
internal abstract class NoDuplicateLandmarkRule : IAccessibilityRule
{
    private readonly string _role;

    protected NoDuplicateLandmarkRule(string role) => _role = role;

    /// <summary>
    /// The role is appended as given, so "main" yields "landmark-no-duplicate-main".
    /// </summary>
    public string Id => "landmark-no-duplicate-" + _role;

    public IReadOnlyCollection<string> Tags { get; } = ["cat.semantics", "best-practice"];

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(
        AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        // An element with a role attribute is a candidate when the role matches;
        // one without is a candidate by its tag name.
        string tag = _role switch { "banner" => "header", "contentinfo" => "footer", _ => "main" };

        // Each document contributes at most one node to this list.
        List<SnapshotNode> failing = [];
        foreach (SnapshotNode root in RuleSupport.Documents(snapshot, cancellationToken))
        {
            // The list keeps every visible candidate, including ones Landmarks.IsTarget later
            // rejects, so the reported first candidate need not be one of those counted.
            List<SnapshotNode> duplicates = RuleSupport.DescendantsInDocument(root, cancellationToken)
                .Where(n => n.IsElement
                    && (n.Attr("role") is { } role
                        ? string.Equals(role, _role, System.StringComparison.Ordinal)
                        : n.IsElementNamed(tag))
                    && SnapshotVisibility.IsVisibleToScreenReaders(n))
                .ToList();
            // With two visible header elements of which only one passes IsTarget, the count is 1
            // and the document is not reported.
            if (duplicates.Count(c => Landmarks.IsTarget(c, _role, true)) > 1)
                failing.Add(duplicates[0]);
        }
        return failing;
    }
}

/// <summary>landmark-no-duplicate-banner</summary>
internal sealed class LandmarkNoDuplicateBannerRule() : NoDuplicateLandmarkRule("banner");

/// <summary>landmark-no-duplicate-contentinfo</summary>
internal sealed class LandmarkNoDuplicateContentinfoRule() : NoDuplicateLandmarkRule("contentinfo");

/// <summary>landmark-no-duplicate-main</summary>
internal sealed class LandmarkNoDuplicateMainRule() : NoDuplicateLandmarkRule("main");

/// <summary>landmark-one-main</summary>
internal sealed class LandmarkOneMainRule : IAccessibilityRule
{
    public string Id => "landmark-one-main";

    public IReadOnlyCollection<string> Tags { get; } = ["cat.semantics", "best-practice"];

    /// <summary>
    /// Adds opacity to the shared visibility styles.
    /// </summary>
    public IReadOnlyCollection<string> ComputedStyles =>
        [.. SnapshotVisibility.Styles, "opacity"];

    public SnapshotNeeds Needs => SnapshotNeeds.Bounds;

    public IEnumerable<SnapshotNode> Evaluate(
        AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        // Materialised because the roots are enumerated twice, once for the search and once for
        // the report.
        List<SnapshotNode> roots = RuleSupport.Documents(snapshot, cancellationToken).ToList();

        // && binds tighter than ||, so an open dialog counts even when it is not visible to screen
        // readers. A qualifying element in any one document satisfies all documents.
        bool anyMain = roots
            .SelectMany(d => RuleSupport.DescendantsInDocument(d, cancellationToken))
            .Where(n => n.IsElement)
            .Any(n => PageHasHeadingOneRule.IsOpenDialog(n) || Landmarks.IsTarget(n, "main", false) && SnapshotVisibility.IsVisibleToScreenReaders(n));

        // Without a main landmark, each document is reported on its html element.
        return anyMain
            ? []
            : roots.Select(RuleSupport.HtmlElement).OfType<SnapshotNode>().ToList();
    }
}
