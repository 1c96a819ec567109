using Dalrotix.Core.Axe;

namespace Dalrotix.Core.Accessibility;

//The Chrome engine's single entry point: run the rule set over the snapshot, yielding an AxeResult
//and one node id array (parallel to result.Violations) per finding. Rules run in id order for
//deterministic output.
internal static class ChromeAccessibilityAnalyser
{
    //details supplies rule descriptions for the findings; selectors are resolved whenever
    //details are.
    public static ChromeAccessibilityResult Evaluate(AccessibilitySnapshot snapshot, IEnumerable<IAccessibilityRule> rules,
        AccessibilityScope scope, CancellationToken cancellationToken, AccessibilityHintCopy? details = null)
    {
        var result = new AxeResult();
        var nodeIds = new List<int[]>();
        var selectors = details == null ? null : new SnapshotSelector(snapshot);

        foreach (var rule in rules.OrderBy(r => r.Id, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Nodes outside the scope are dropped and duplicates removed; a rule left with no
            // matches adds nothing to the result.
            var matches = rule.Evaluate(snapshot, cancellationToken).Where(scope.Contains).Distinct().ToList();
            if (matches.Count == 0)
            {
                continue;
            }

            var item = new AxeResultItem { Id = rule.Id };
            // Without details, findings carry only the rule id, and node targets stay unset since
            // no selector is built.
            details?.Describe(ref item, rule);
            foreach (var node in matches)
            {
                var axeNode = new AxeResultNode();
                if (selectors != null)
                {
                    axeNode.Target = selectors.Target(node);
                }
                item.Nodes.Add(axeNode);
            }

            result.Violations.Add(item);
            // Kept at the same position as the violation just added, so the index pairs each
            // finding with its node ids.
            nodeIds.Add(matches.Select(n => n.BackendNodeId).ToArray());
        }

        return new ChromeAccessibilityResult(result, nodeIds);
    }
}

/// <summary>
/// BackendNodeIds[i] lists the nodes of Result.Violations[i], in the same order as its Nodes.
/// </summary>
internal sealed record ChromeAccessibilityResult(AxeResult Result, IReadOnlyList<int[]> BackendNodeIds);
