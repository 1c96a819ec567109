/*
 * Indexes Accessibility-section hints by rule id, then copies their title, text, link and
 * importance onto result items. The constructor builds the lookup that LinkToHints and Describe
 * both read.
 */
using Dalrotix.Core.Axe;
using Dalrotix.Core.Hints;

namespace Dalrotix.Core.Accessibility;

internal sealed class AccessibilityHintCopy
{
    private readonly Dictionary<string, Hint> _hints;

    public AccessibilityHintCopy(IEnumerable<Hint> hints)
    {
        _hints = new Dictionary<string, Hint>(StringComparer.Ordinal);
        foreach (var h in hints)
        {
            if (string.Equals(h.Section, "Accessibility", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(h.ExternalId))
            {
                // Hints are keyed by the id AxeRuleId derives from ExternalId; if two hints map to
                // one id, TryAdd keeps the first.
                _hints.TryAdd(ChromeAccessibilityRules.AxeRuleId(h.ExternalId!), h);
            }
        }
    }

    public void LinkToHints(AxeResult result)
    {
        var violations = result.Violations ?? [];
        for (var i = 0; i < violations.Count; i++)
        {
            var item = violations[i];
            // Every violation's HelpUrl is overwritten, becoming null unless a hint matches and
            // has a non-empty knowledge-base link.
            item.HelpUrl = _hints.TryGetValue(item.Id, out var hint) && !string.IsNullOrEmpty(hint.KnowledgeBaseUrl)
                ? hint.KnowledgeBaseUrl
                : null;
            violations[i] = item;
        }
    }

    public void Describe(ref AxeResultItem item, IAccessibilityRule rule)
    {
        item.Tags = rule.Tags.ToList();
        // Tags are set even when no hint matches; the other fields then keep their values.
        if (!_hints.TryGetValue(rule.Id, out var hint))
        {
            return;
        }

        item.Help = hint.Title;
        item.Description = hint.Description;
        item.HelpUrl = hint.KnowledgeBaseUrl;
        item.Impact = hint.Importance switch
        {
            HintImportance.Critical => "critical",
            HintImportance.High => "serious",
            HintImportance.Medium => "moderate",
            HintImportance.Low => "minor",
            _ => null,
        };
    }
}
