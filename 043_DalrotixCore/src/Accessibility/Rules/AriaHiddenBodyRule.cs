namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// <c>aria-hidden-body</c> — the page's <c>&lt;body&gt;</c> must not carry <c>aria-hidden="true"</c>:
/// assistive technology could not reach any of the document content below it.
///
/// <para>
/// Every <c>&lt;body&gt;</c> child of the document's <c>&lt;html&gt;</c> element is checked. The
/// <c>aria-hidden</c> value must match <c>true</c> exactly and case-sensitively.
/// </para>
/// </summary>
internal sealed class AriaHiddenBodyRule : IAccessibilityRule
{
    public string Id => "aria-hidden-body";

    public IReadOnlyCollection<string> Tags =>
        ["cat.aria", "wcag2a", "wcag131", "wcag412", "EN-301-549", "EN-9.1.3.1", "EN-9.4.1.2"];

    public IEnumerable<SnapshotNode> Evaluate(
        AccessibilitySnapshot snapshot,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // With no html element nothing is reported.
        if (RuleSupport.HtmlElement(snapshot.Root) is { } html)
        {
            foreach (var body in html.Children)
            {
                // Only direct body children of html are checked; a body nested elsewhere is
                // ignored.
                if (body.IsElementNamed("body")
                    && string.Equals(body.Attr("aria-hidden"), "true", StringComparison.Ordinal))
                {
                    yield return body;
                }
            }
        }
    }
}
