using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// The landmark role an element takes, by explicit role or by tag, and whether a header or
/// footer sits inside sectioning content of its own document.
/// </summary>
internal static class Landmarks
{
	/// <summary>
	/// A form is listed here, so an explicit role="form" counts without a name.
	/// </summary>
	private static readonly string[] LandmarkRoles =
		["banner", "complementary", "contentinfo", "form", "main", "navigation", "region", "search"];
	private static readonly string[] SectioningTags = ["article", "aside", "main", "nav", "section"];
	private static readonly string[] SectioningRoles = ["article", "complementary", "main", "navigation", "region"];
	/// <summary>
	/// The tag a native landmark element uses for each role.
	/// </summary>
	private static string TagFor(string role) => role switch
	{
		"banner" => "header",
		"complementary" => "aside",
		"contentinfo" => "footer",
		_ => "main",
	};

	/// <summary>
	/// Whether <paramref name="element"/> is the native container for <paramref name="role"/>.
	/// A <c>header</c> or <c>footer</c> without an explicit role is so only while no enclosing
	/// element of the same document is sectioning, judged by tag or, with
	/// <paramref name="scopedByRole"/>, by role first.
	/// </summary>
	public static bool IsTarget(SnapshotNode element, string role, bool scopedByRole)
	{
		if (!element.IsElement)
		{
			return false;
		}

		var explicitRole = element.Attr("role");
		// An explicit role decides alone, even an empty one, which then matches no role.
		if (explicitRole != null)
		{
			return explicitRole == role;
		}

		if (!element.IsElementNamed(TagFor(role)))
		{
			return false;
		}

		// Only header and footer depend on their ancestors; aside and main are always targets.
		return role is not ("banner" or "contentinfo")
			|| (scopedByRole ? !InSectioningByRole(element) : !InSectioningByTag(element));
	}

	public static IEnumerable<SnapshotNode> Targets(AccessibilitySnapshot snapshot, string role, bool scopedByRole, CancellationToken cancellationToken) =>
		snapshot.Descendants(cancellationToken).Where(n => IsTarget(n, role, scopedByRole) && SnapshotVisibility.IsVisibleToScreenReaders(n));

	/// <summary>
	/// The landmark role [<paramref name="element"/>] takes, by its explicit role or its tag, or
	/// null when it takes none. An explicit role that is not a landmark gives null.
	/// </summary>
	public static string? EnclosingRole(SnapshotNode element, CancellationToken cancellationToken)
	{
		var explicitRole = element.Attr("role");
		// A non-empty explicit role wins, so role="presentation" on a nav gives null.
		if (explicitRole is { Length: > 0 })
		{
			return Array.IndexOf(LandmarkRoles, explicitRole) < 0 ? null : explicitRole;
		}
		// `header` inside sectioning content is not a banner
		if (element.IsElementNamed("header"))
		{
			return InSectioningByRole(element) ? null : "banner";
		}
		// `footer` inside sectioning content is not a contentinfo
		if (element.IsElementNamed("footer"))
		{
			return InSectioningByRole(element) ? null : "contentinfo";
		}
		// `section` is the region if it has a name
		if (element.IsElementNamed("section"))
		{
			// A section with a blank aria-label and no labelledby text is no landmark.
			return !RuleSupport.IsBlank(element.Attr("aria-label")) || RuleSupport.LabelledByHasText(element, cancellationToken) ? "region" : null;
		}

		if (element.IsElementNamed("aside"))
		{
			return "complementary";
		}
		if (element.IsElementNamed("main"))
		{
			return "main";
		}
		if (element.IsElementNamed("nav"))
		{
			return "navigation";
		}
		// Anything else, e.g. div, takes no landmark role.
		return element.IsElementNamed("search") ? "search" : null;
	}

	/// <summary>
	/// The landmark roles that enclose [element], in order.
	/// </summary>
	public static IEnumerable<string> EnclosingRoles(SnapshotNode element, CancellationToken cancellationToken) =>
		AncestorsInDocument(element).Select(a => EnclosingRole(a, cancellationToken)).OfType<string>();

	// Whether an ancestor in the same document is sectioning content, by tag alone or by role first.
	private static bool InSectioningByTag(SnapshotNode element) =>
		AncestorsInDocument(element).Any(a => SectioningTags.Any(a.IsElementNamed));

	private static bool InSectioningByRole(SnapshotNode element) =>
		AncestorsInDocument(element).Any(a =>
			a.Attr("role") is { } r ? Array.IndexOf(SectioningRoles, r) >= 0 : SectioningTags.Any(a.IsElementNamed));

	private static IEnumerable<SnapshotNode> AncestorsInDocument(SnapshotNode node)
	{
		// Stops at the first non-element or at a change of document, so frames never inherit a
		// parent page's landmarks.
		for (var at = node.Parent; at is { IsElement: true } current && current.DocumentIndex == node.DocumentIndex; at = current.Parent)
		{
			yield return current;
		}
	}
}

/// <summary>
/// landmark-&lt;role&gt;-is-top-level: a landmark of the role must not sit inside another
/// landmark, except that a complementary one may sit inside <c>main</c>.
/// </summary>
internal abstract class TopLevelLandmarkRule : IAccessibilityRule
{
	private readonly string _role;

	protected TopLevelLandmarkRule(string role) => _role = role;

	public string Id => "landmark-" + _role + "-is-top-level";

	public IReadOnlyCollection<string> Tags => ["cat.semantics", "best-practice"];

	public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

	/// <summary>
	/// scopedByRole false judges header and footer by tag, unlike EnclosingRoles, which judges by
	/// role first.
	/// </summary>
	public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken) =>
		Landmarks.Targets(snapshot, _role, scopedByRole: false, cancellationToken)
			.Where(n => Landmarks.EnclosingRoles(n, cancellationToken).Any(r =>
				_role switch
				{
					"complementary" => r != "main",
					_ => true,
				}))
			.ToList();
}
