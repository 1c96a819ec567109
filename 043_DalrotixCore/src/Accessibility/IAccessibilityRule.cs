namespace Dalrotix.Core.Accessibility;

/// <summary>
/// One accessibility rule, evaluated over a scanned page's <see cref="AccessibilitySnapshot"/>.
/// </summary>
internal interface IAccessibilityRule {
  /// <summary>The rule's id, used for its issues and for selecting it.</summary>
  string Id { get; }

  /// <summary>Tags naming what the rule applies to; a rule applies only when one of the audit's standards names it.</summary>
  IReadOnlyCollection<string> Tags { get; }

  /// <summary>Whether the rule checks the page as a whole, so it runs only when a whole page is audited.</summary>
  bool PageLevel { get => false; }

  /// <summary>Properties whose computed values the rule reads.</summary>
  IReadOnlyCollection<string> ComputedStyles => Array.Empty<string>();

  /// <summary>The snapshot data the rule reads.</summary>
  /// <remarks>Default: none.</remarks>
  SnapshotNeeds Needs => SnapshotNeeds.None;

  /// <param name="snapshot">The page being checked.</param>
  IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken);
}
