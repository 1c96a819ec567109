/*
 * Walks the snapshot once, recording for each accesskey the first eligible element and whether a
 * later element repeats it, then reports those first elements in the order their keys were first
 * met.
 */
namespace Dalrotix.Core.Accessibility.Rules;

using System.Collections.Generic;

/// <summary>
/// Flags <c>accesskey</c> values, compared case-insensitively, that more than one element not
/// hidden for everyone uses; the first element with each shared key is reported.
/// </summary>
internal sealed class AccesskeysRule : IAccessibilityRule
{
    public string Id => "accesskeys";
    public IReadOnlyCollection<string> Tags => ["cat.keyboard", "best-practice"];
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        // Keyed case-insensitively, so "S" and "s" count as one key; a third or later use only
        // re-marks it, and the stored first node stays unchanged.
        var first = new Dictionary<string, (SnapshotNode Node, bool Duplicated)>(StringComparer.OrdinalIgnoreCase);
        var keys = new List<string>();

        foreach (var node in snapshot.Descendants(cancellationToken))
        {
            if (!node.IsElement || node.Attr("accesskey") is not { Length: > 0 } key ||
                SnapshotVisibility.IsHiddenForEveryone(node))
            {
                continue;
            }

            if (first.TryGetValue(key, out var seen))
            {
                first[key] = seen with { Duplicated = true };
            }
            else
            {
                first[key] = (node, false);
                keys.Add(key);
            }
        }

        // The keys list keeps first-seen order, which Dictionary enumeration does not promise;
        // e.g. keys a, b, A report only the element that first used a.
        return keys.Select(key => first[key]).Where(entry => entry.Duplicated).Select(entry => entry.Node).ToList();
    }
}
