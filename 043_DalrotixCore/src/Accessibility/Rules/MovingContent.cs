namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Flags an element that <see cref="SnapshotVisibility.IsVisibleOnScreen"/> regards as displayed.
/// </summary>
internal static class MovingContent
{
    /// <summary>
    /// Materialised so the walk runs, and honours cancellation, before the caller enumerates.
    /// </summary>
    public static IEnumerable<SnapshotNode> Find(AccessibilitySnapshot snapshot, string element, CancellationToken cancellationToken) =>
        snapshot.Descendants(cancellationToken)
            .Where(n => n.IsElementNamed(element) && SnapshotVisibility.IsVisibleOnScreen(n))
            .ToList();
}
