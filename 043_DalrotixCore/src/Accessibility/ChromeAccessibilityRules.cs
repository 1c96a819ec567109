using System.Reflection;

namespace Dalrotix.Core.Accessibility;

/// <summary>
/// The accessibility rules in this assembly, found by reflection, and the choice of which
/// of them an audit runs.
/// </summary>
internal static class ChromeAccessibilityRules {
  /// <summary>Rules found once, on first use.</summary>
  private static readonly Lazy<IReadOnlyList<IAccessibilityRule>> Discovered = new(() => Discover(typeof(IAccessibilityRule).Assembly.GetTypes()));

  /// <summary>Every rule, found by its interface, ordered by id, each id held once.</summary>
  public static IReadOnlyList<IAccessibilityRule> All => Discovered.Value;

  /// <summary>Creates every concrete rule type, ordered by id.</summary>
  /// <remarks>Throws when a rule has no public parameterless constructor or when two rules share an id.</remarks>
  internal static IReadOnlyList<IAccessibilityRule> Discover(IEnumerable<Type> types) {
    // Only concrete classes are created; an abstract base or the interface itself would fail to
    // construct, so they are filtered out before any constructor is looked up.
    var found = types
      .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IAccessibilityRule).IsAssignableFrom(t))
      .Select(t => t.GetConstructor(Type.EmptyTypes) is {} ctor ? (IAccessibilityRule)ctor.Invoke(null) : throw new InvalidOperationException($"Accessibility rule {t.FullName} needs a public parameterless constructor."))
      .OrderBy(r => r.Id, StringComparer.Ordinal)
      .ToList();
    // Sorting first keeps the result stable, and duplicates are rejected here so that selecting or
    // reporting by id can never match two rules at once.
    if (found.GroupBy(r => r.Id, StringComparer.Ordinal).FirstOrDefault(g => g.Count() > 1) is {} dup) {
      throw new InvalidOperationException($"More than one accessibility rule has the id {dup.Key}.");
    }
    return found;
  }

  /// <summary>Which rules an audit runs: those tagged for the configured standard (or best practices when enabled), colour contrast only when enabled, never experimental ones, and page-level rules only for a whole page.</summary>
  public static IReadOnlyList<IAccessibilityRule> Select(IEnumerable<IAccessibilityRule> rules, Dalrotix.WebsiteAuditor.Contracts.Configuration.AxeSettings settings, bool wholePage) {
    // A fresh set comes back on every call, so adding the best-practice tag here never leaks into
    // another audit.
    var tags = StandardTags(settings.Standard);
    if (settings.BestPractices) {
      tags.Add("best-practice");
    }
    // Colour contrast ignores tags entirely: it runs exactly when the setting is on, even if
    // untagged for the standard or tagged experimental.
    return rules
      .Where(rule => !rule.PageLevel || wholePage)
      .Where(rule => string.Equals(rule.Id, "color-contrast", StringComparison.Ordinal) ? settings.ColorContrast : rule.Tags.Any(tags.Contains) && !rule.Tags.Contains("experimental", StringComparer.Ordinal))
      .ToList();
  }

  /// <summary>The axe tags a standard covers; no standard covers WCAG 2 A only.</summary>
  internal static HashSet<string> StandardTags(Dalrotix.WebsiteAuditor.Contracts.Configuration.AxeTag? standard)
    => new(standard switch {
      Dalrotix.WebsiteAuditor.Contracts.Configuration.AxeTag.wcag2aa => ["wcag2a", "wcag2aa"],
      Dalrotix.WebsiteAuditor.Contracts.Configuration.AxeTag.wcag2aaa => ["wcag2a", "wcag2aa", "wcag2aaa"],
      Dalrotix.WebsiteAuditor.Contracts.Configuration.AxeTag.wcag21a => ["wcag2a", "wcag21a"],
      Dalrotix.WebsiteAuditor.Contracts.Configuration.AxeTag.wcag21aa => ["wcag2a", "wcag2aa", "wcag21a", "wcag21aa"],
      Dalrotix.WebsiteAuditor.Contracts.Configuration.AxeTag.wcag21aaa => ["wcag2a", "wcag2aa", "wcag2aaa", "wcag21a", "wcag21aa", "wcag21aaa"],
      Dalrotix.WebsiteAuditor.Contracts.Configuration.AxeTag.wcag22a => ["wcag2a", "wcag21a", "wcag22a"],
      Dalrotix.WebsiteAuditor.Contracts.Configuration.AxeTag.wcag22aa => ["wcag2a", "wcag2aa", "wcag21a", "wcag21aa", "wcag22a", "wcag22aa"],
      Dalrotix.WebsiteAuditor.Contracts.Configuration.AxeTag.wcag22aaa => ["wcag2a", "wcag2aa", "wcag2aaa", "wcag21a", "wcag21aa", "wcag21aaa", "wcag22a", "wcag22aa", "wcag22aaa"],
      _ => ["wcag2a"],
    }, StringComparer.Ordinal);

  /// <summary>The name of a rule as the issue text and axe write it, where the two differ.</summary>
  public static string AxeRuleId(string externalId) => externalId switch {
    "access-keys" => "accesskeys",
    "list-item" => "listitem",
    "landmark-region" => "region",
    _ => externalId,
  };

  /// <summary>The ids of every discovered rule.</summary>
  public static IReadOnlySet<string> Implemented => ImplementedIds.Value;

  /// <summary>Read once, from <see cref="All"/>.</summary>
  private static readonly Lazy<IReadOnlySet<string>> ImplementedIds = new(() => All.Select(r => r.Id).ToHashSet(StringComparer.Ordinal));

  /// <summary>Whether a rule, named by its external id, is among the given implemented ones.</summary>
  public static bool IsImplemented(string externalId, IReadOnlySet<string> implemented)
    => implemented.Contains(AxeRuleId(externalId));
}
