/*
 * Flags elements marked presentational that the page still exposes as meaningful. An element is
 * flagged when it has role none or presentation, or is an img with empty alt, and it also has an
 * implicit role and is visible to screen readers. It must also be focusable or carry any of
 * AriaTables' global ARIA attributes.
 */
using Dalrotix.Core.Accessibility.Aria;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>Axe's <c>presentation-role-conflict</c>. Applies to every document.</summary>
internal sealed class PresentationRoleConflictRule : IAccessibilityRule
{
    public string Id => "presentation-role-conflict";

    public IReadOnlyCollection<string> Tags => ["cat.aria", "best-practice", "ACT"];

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken) =>
        snapshot.Descendants(cancellationToken)
            .Where(n => n.IsElement && IsMarkedPresentational(n) && HasImplicitRole(n) &&
                        SnapshotVisibility.IsVisibleToScreenReaders(n) &&
                        (Focus.IsFocusable(n) || AriaTables.Default.GlobalAttributes.Any(a => n.Attr(a) is not null)))
            .ToList();

    /// <summary>
    /// The role comparison is exact, so "None" or " none " does not count. An img with alt=""
    /// counts even without a role attribute, but an img with no alt attribute does not.
    /// </summary>
    private static bool IsMarkedPresentational(SnapshotNode element)
    {
        var role = element.Attr("role");
        return role == NoneRole || role == PresentationRole ||
               (element.IsElementNamed(ImageElement) && element.Attr("alt") is { Length: 0 });
    }

    /// <summary>
    /// img and li qualify by name alone; any other element needs an implicit role that is neither
    /// null nor generic.
    /// </summary>
    private static bool HasImplicitRole(SnapshotNode element) =>
        element.IsElementNamed("img") || element.IsElementNamed("li") || Roles.Implicit(element) is not (null or "generic");

    private const string NoneRole = "none";
    private const string PresentationRole = "presentation";
    private const string ImageElement = "img";
}
