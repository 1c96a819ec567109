namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Whether an element carries an author-supplied accessible name, per axe-core's aria-label,
/// aria-labelledby, and title checks.
/// </summary>
internal sealed class TextAlternative
{
    private AccessibilitySnapshot _snapshot;
    private CancellationToken _cancellationToken;
    private IdIndex? _ids;

    /// <summary>Memoised results for labelledby resolution, keyed by the referenced node.</summary>
    private readonly Dictionary<SnapshotNode, bool> _names;

    /// <summary>Creates a resolver over the supplied snapshot, bounded by the cancellation token.</summary>
    public TextAlternative(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        _snapshot = snapshot;
        _cancellationToken = cancellationToken;
        _names = new Dictionary<SnapshotNode, bool>();
    }

    /// <summary>
    /// Whether the element has an author-supplied accessible name - aria-label, a resolving non-blank
    /// aria-labelledby, or a non-blank title. This never falls back to the element's own text content.
    /// </summary>
    public bool HasAuthorName(SnapshotNode element) =>
        !RuleSupport.IsBlank(element.Attr("aria-label"))
        || HasLabelledBy(element)
        || !RuleSupport.IsBlank(element.Attr("title"));

    /// <summary>
    /// Whether the element's aria-labelledby reference resolves to a labelling element - one with a
    /// non-blank name of its own or non-blank content.
    /// </summary>
    public bool HasLabelledBy(SnapshotNode element)
    {
        var labelledBy = element.Attr("aria-labelledby");
        if (RuleSupport.IsBlank(labelledBy))
        {
            return false;
        }

        // The id index is built lazily, only once a non-blank aria-labelledby is met, and is then
        // reused for every later lookup on this instance.
        _ids ??= IdIndex.Of(_snapshot, _cancellationToken);
        // Splitting on null splits on whitespace; empty entries are dropped, so repeated spaces
        // give no empty id. Any one resolving id that names is enough.
        return labelledBy
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Any(id => _ids.InTree(element, id).Any(Names));
    }

    private bool Names(SnapshotNode label)
    {
        // Results are cached per label node because many elements may point at the same label.
        if (_names.TryGetValue(label, out var result))
        {
            return result;
        }

        // A hidden label's whole content names, as a referenced label can be hidden; for a visible
        // label, hidden content inside it is ignored.
        var labelHidden = !SnapshotVisibility.IsVisibleToScreenReaders(label);
        result = OwnName(label) ||
            RuleSupport.DescendantsInDocument(label, _cancellationToken).Any(
                n => ContentNames(n) && (labelHidden || SnapshotVisibility.IsVisibleToScreenReaders(n)));
        _names[label] = result;
        return result;
    }

    private static bool OwnName(SnapshotNode element) =>
        !RuleSupport.IsBlank(element.Attr("aria-label")) || !RuleSupport.IsBlank(element.Attr("title"));

    /// <summary>
    /// Alt and value count only here, as content of a label; on the element itself HasAuthorName
    /// ignores them.
    /// </summary>
    private static bool ContentNames(SnapshotNode node) => node switch
    {
        { IsText: true } => !RuleSupport.IsBlank(node.NodeValue),
        { IsElement: true } element => OwnName(element)
            || !RuleSupport.IsBlank(element.Attr("alt"))
            || !RuleSupport.IsBlank(element.Attr("value")),
        _ => false,
    };
}
