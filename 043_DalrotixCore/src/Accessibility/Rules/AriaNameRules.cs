namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Base of the accessible-name rules for explicit-role widgets: reports every element whose explicit
/// role is one of the rule's roles, that is not a natively named element (<c>a</c>, <c>button</c>,
/// <c>img</c>, <c>input</c>, <c>select</c>, <c>textarea</c>), that is visible to screen readers and that
/// has no accessible name.
/// </summary>
internal abstract class AriaNameRule : IAccessibilityRule
{
    private readonly string id;
    private readonly IReadOnlyCollection<string> tags;
    private readonly string[] roles;

    protected AriaNameRule(string id, IReadOnlyCollection<string> tags, params string[] roles)
    {
        this.id = id;
        this.tags = tags;
        this.roles = roles;
    }

    public string Id => id;

    public IReadOnlyCollection<string> Tags => tags;

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(
        AccessibilitySnapshot snapshot,
        CancellationToken cancellationToken)
    {
        // Matches only the canonical role of the explicit role attribute; an element whose role
        // comes only from its tag is never checked here.
        var unnamed = snapshot.Descendants(cancellationToken)
            .Where(n => n.IsElement
                && AccessibleNames.ExplicitRole(n) is { } role
                && Array.IndexOf(roles, role) >= 0
                && !NativelyNamed.Any(n.IsElementNamed)
                && SnapshotVisibility.IsVisibleToScreenReaders(n)
                && !AccessibleNames.HasName(n))
            .ToList();

        // Exempt runs only when something is unnamed, so subclasses may assume a non-empty list.
        return unnamed.Count == 0 ? unnamed : Exempt(snapshot, unnamed, cancellationToken);
    }

    /// <summary>
    /// Removes the unnamed elements a rule does not report. By default none are removed.
    /// </summary>
    protected virtual List<SnapshotNode> Exempt(AccessibilitySnapshot snapshot, List<SnapshotNode> unnamed, CancellationToken cancellationToken)
        => unnamed;

    /// <summary>
    /// Any element matching one of these tag names is skipped even when its explicit role is
    /// listed.
    /// </summary>
    private static readonly string[] NativelyNamed = ["a", "button", "img", "input", "select", "textarea"];
}

internal sealed class AriaCommandNameRule : AriaNameRule
{
    public AriaCommandNameRule() : base("aria-command-name",
        ["cat.aria", "wcag2a", "wcag412", "TTv5", "TT6.a", "EN-301-549", "EN-9.4.1.2", "ACT"],
        "button", "link", "menuitem") { }
}

internal sealed class AriaDialogNameRule : AriaNameRule
{
    public AriaDialogNameRule() : base("aria-dialog-name",
        ["cat.aria", "best-practice"],
        "dialog", "alertdialog") { }
}

internal sealed class AriaInputFieldNameRule : AriaNameRule
{
    public AriaInputFieldNameRule() : base("aria-input-field-name",
        ["cat.aria", "wcag2a", "wcag412", "TTv5", "TT5.c", "EN-301-549", "EN-9.4.1.2", "ACT"],
        "combobox", "listbox", "searchbox", "slider", "spinbutton", "textbox") { }

    /// <summary>
    /// A <c>listbox</c> that some <c>combobox</c> names through <c>aria-controls</c> is that combobox's
    /// popup and is not reported. Ids are matched within the same document only.
    /// </summary>
    protected override List<SnapshotNode> Exempt(AccessibilitySnapshot snapshot, List<SnapshotNode> unnamed, CancellationToken cancellationToken)
    {
        // Keys pair document index with id, so an id reused in another document does not exempt a
        // listbox here.
        var popups = snapshot.Descendants(cancellationToken)
            .Where(n => n.IsElement && AccessibleNames.ExplicitRole(n) == "combobox" && !RuleSupport.IsBlank(n.Attr("aria-controls")))
            .SelectMany(n => n.Attr("aria-controls")!.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(id => (n.DocumentIndex, id)))
            .ToHashSet();

        return popups.Count == 0 ? unnamed
            : unnamed.Where(n => AccessibleNames.ExplicitRole(n) != "listbox" || n.Attr("id") is not { } id || !popups.Contains((n.DocumentIndex, id))).ToList();
    }
}

internal sealed class AriaMeterNameRule : AriaNameRule
{
    public AriaMeterNameRule() : base("aria-meter-name",
        ["cat.aria", "wcag2a", "wcag111", "EN-301-549", "EN-9.1.1.1"],
        "meter") { }
}

internal sealed class AriaProgressbarNameRule : AriaNameRule
{
    public AriaProgressbarNameRule() : base("aria-progressbar-name",
        ["cat.aria", "wcag2a", "wcag111", "EN-301-549", "EN-9.1.1.1"],
        "progressbar") { }
}

internal sealed class AriaToggleFieldNameRule : AriaNameRule
{
    public AriaToggleFieldNameRule() : base("aria-toggle-field-name",
        ["cat.aria", "wcag2a", "wcag412", "TTv5", "TT5.c", "EN-301-549", "EN-9.4.1.2", "ACT"],
        "checkbox", "menuitemcheckbox", "menuitemradio", "radio", "switch", "option") { }
}

internal sealed class AriaTooltipNameRule : AriaNameRule
{
    public AriaTooltipNameRule() : base("aria-tooltip-name",
        ["cat.aria", "wcag2a", "wcag412", "EN-301-549", "EN-9.4.1.2"],
        "tooltip") { }
}

internal sealed class AriaTreeitemNameRule : AriaNameRule
{
    public AriaTreeitemNameRule() : base("aria-treeitem-name",
        ["cat.aria", "best-practice"],
        "treeitem") { }
}
