using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// landmark-unique: landmarks sharing a role must differ by accessible name. A missing name counts
/// as the empty name, and each clash is reported at the first landmark of its group.
/// </summary>
internal sealed class LandmarkUniqueRule : IAccessibilityRule
{
	public string Id => "landmark-unique";

	public IReadOnlyCollection<string> Tags => ["cat.semantics", "best-practice"];

	public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

	public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
	{
		var byKey = new Dictionary<(string Role, string Name), List<SnapshotNode>>();
		// `form` is a landmark here only when it has an accessible name, so an unnamed one never
		// enters the group and cannot give it its first member.
		foreach (var element in snapshot.Descendants(cancellationToken))
		{
			if (!element.IsElement)
			{
				continue;
			}

			var role = NamedLandmarks.Role(element, cancellationToken);
			if (role is not null && SnapshotVisibility.IsVisibleToScreenReaders(element))
			{
				// Names are compared trimmed and case-insensitively; a missing name counts as "".
				var key = (Role: role, Name: RuleSupport.JsTrim(element.Ax?.Name ?? "").ToLowerInvariant());
				if (!byKey.TryGetValue(key, out var group))
				{
					byKey[key] = group = [];
				}
				group.Add(element);
			}
		}
		// Groups fill in document order, so g[0] is the first landmark; each clashing group gives
		// one result.
		return byKey.Values.Where(g => g.Count > 1).Select(g => g[0]).ToList();
	}
}
