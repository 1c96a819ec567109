using System.Text;
using Dalrotix.Core.Accessibility.Aria;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>Enumeration and parsing the rules in this family share.</summary>
internal static class RuleSupport
{
    /// <summary>
    /// The document nodes to assess, starting at the snapshot root. A document whose parent is not visible to screen
    /// readers is skipped; a document with no parent is kept.
    /// </summary>
    public static IEnumerable<SnapshotNode> Documents(AccessibilitySnapshot snapshot, CancellationToken cancellationToken) =>
        snapshot.Descendants(cancellationToken).Where(n => n.IsDocument && (n.Parent is not { } p || SnapshotVisibility.IsVisibleToScreenReaders(p)));

    /// <summary>The <c>html</c> element of a document, or <c>null</c> when the document has none.</summary>
    public static SnapshotNode? HtmlElement(SnapshotNode document)
    {
        // Only the first element child in the same document decides; if it is not html the result
        // is null even when an html element follows.
        foreach (var child in document.Children)
        {
            if (child.IsElement && child.DocumentIndex == document.DocumentIndex)
                return child.IsElementNamed("html") ? child : null;
        }

        return null;
    }

    /// <summary>
    /// Every descendant of <paramref name="node"/> in its own document, in pre-order, without crossing into frame or
    /// shadow-root documents.
    /// </summary>
    public static IEnumerable<SnapshotNode> DescendantsInDocument(SnapshotNode node, CancellationToken cancellationToken)
    {
        // Checked once eagerly on first MoveNext so a walk that is already cancelled never yields.
        cancellationToken.ThrowIfCancellationRequested();

        var stack = new Stack<SnapshotNode>();
        PushChildren(node, node.DocumentIndex, stack);

        var visitedWithoutCancellationCheck = 0;
        while (stack.Count > 0)
        {
            // Checking every 1024 nodes bounds the cost of cancellation checks on large trees.
            if (++visitedWithoutCancellationCheck % CancellationCheckEvery == 0)
                cancellationToken.ThrowIfCancellationRequested();

            var current = stack.Pop();
            yield return current;
            // Children are filtered by the starting node's document, not the current one's, so the
            // walk never leaves that document.
            PushChildren(current, node.DocumentIndex, stack);
        }
    }

    /// <summary>The <c>h1</c>-<c>h6</c> element names, by level.</summary>
    private static readonly string[] HeadingNames = new[] { "h1", "h2", "h3", "h4", "h5", "h6" };

    /// <summary>A blank attribute value: absent, empty or whitespace only.</summary>
    public static bool IsBlank(string? value) => value is null || value.All(IsJsWhiteSpace);

    /// <summary>
    /// Trims JavaScript's whitespace from both ends: what .NET counts as whitespace except U+0085, plus U+FEFF.
    /// </summary>
    public static string JsTrim(string value)
    {
        var start = 0;
        var end = value.Length;

        while (start < end && IsJsWhiteSpace(value[start]))
            start++;

        while (end > start && IsJsWhiteSpace(value[end - 1]))
            end--;

        return value[start..end];
    }

    /// <summary>
    /// The length of the value once both ends' JavaScript whitespace is removed, without allocating the trimmed copy
    /// <see cref="JsTrim"/> returns.
    /// </summary>
    public static int JsTrimmedLength(StringBuilder value)
    {
        var start = 0;
        var end = value.Length;

        while (start < end && IsJsWhiteSpace(value[start]))
            start++;

        while (end > start && IsJsWhiteSpace(value[end - 1]))
            end--;

        return end - start;
    }

    /// <summary>
    /// The integer JavaScript's <c>parseInt</c> reads off the front of the value: optional leading whitespace, an
    /// optional sign and the digits that follow, ignoring whatever comes after them.
    /// </summary>
    public static int? ParseLeadingInt(string? value)
    {
        if (value is null)
            return null;

        var text = JsTrim(value);
        var index = 0;
        var negative = false;

        // Only one sign is read; "+-5" yields null because no digit follows.
        if (index < text.Length && text[index] is '+' or '-')
            negative = text[index++] == '-';

        var digitsStart = index;
        // Stop reading once the value reaches int.MaxValue; the clamp below saturates it.
        var accumulated = 0L;
        // Stopping once the value reaches int.MaxValue keeps the long from overflowing on very
        // long digit runs; "99999999999" saturates to 2147483647.
        while (index < text.Length && char.IsAsciiDigit(text[index]) && accumulated < int.MaxValue)
            accumulated = accumulated * 10 + (text[index++] - '0');

        if (index == digitsStart)
            return null;

        // A negative result is at most -2147483647, never int.MinValue.
        var magnitude = (int)Math.Min(accumulated, int.MaxValue);
        return negative ? -magnitude : magnitude;
    }

    /// <summary>
    /// The element's heading level: its <c>aria-level</c> when it parses to at least 1, otherwise 2 for
    /// <c>role="heading"</c> or the level its <c>h1</c>-<c>h6</c> tag implies; <c>null</c> when it is not a heading.
    /// </summary>
    public static int? HeadingLevel(SnapshotNode element)
    {
        var role = element.Attr("role");
        // The role must be exactly "heading" after trimming; "heading banner" does not count.
        var roleIsHeading = !IsBlank(role) && string.Equals(JsTrim(role!), "heading", StringComparison.OrdinalIgnoreCase);
        var tagLevel = HeadingTagLevel(element);

        // An h1-h6 with any non-blank role other than heading is not a heading.
        if (!roleIsHeading && (tagLevel is null || !IsBlank(role)))
            return null;

        var attributeLevel = ParseLeadingInt(element.Attr("aria-level"));

        // aria-level of 0, a negative number or text that does not parse falls back to the default
        // level; "3abc" reads as 3.
        if (attributeLevel is >= 1)
            return attributeLevel;

        // role="heading" without a usable aria-level is level 2 even on an h1-h6 tag.
        return roleIsHeading ? 2 : tagLevel;
    }

    /// <summary>The level an <c>h1</c>-<c>h6</c> element implies from its name.</summary>
    public static int? HeadingTagLevel(SnapshotNode element)
    {
        for (var level = 1; level <= 6; level++)
        {
            if (element.IsElementNamed(HeadingNames[level - 1]))
                return level;
        }

        return null;
    }

    /// <summary>
    /// Whether the element's node name keeps its lowercase spelling, as element names in an XML document do.
    /// </summary>
    public static bool IsXhtml(SnapshotNode html) => string.Equals(html.NodeName, "html", StringComparison.Ordinal);

    public static string? ConcreteRole(SnapshotNode element)
    {
        var role = element.Attr("role");
        if (IsBlank(role))
            return null;

        var trimmed = JsTrim(role!).ToLowerInvariant();

        // Abstract roles, generic, image and any doc- role yield null.
        return AriaTables.Default.TryGetRole(trimmed, out var parsed) &&
               !parsed.IsAbstract && trimmed is not (GenericRole or ImageRole) && !trimmed.StartsWith("doc-", StringComparison.Ordinal)
            ? trimmed
            : null;
    }

    /// <summary>
    /// Whether the node's document has a doctype named <c>html</c>, in any case, with no public or system identifier.
    /// </summary>
    public static bool IsHtml5Doctype(SnapshotNode node)
    {
        // Climb to the node's document, staying within it.
        var current = node;
        // Stops at the document node, or at the last ancestor still in the node's document when no
        // document node is reached.
        while (!current.IsDocument && current.Parent is { DocumentIndex: var index } p && index == node.DocumentIndex)
            current = p;

        foreach (var child in current.Children)
        {
            if (child.DocumentIndex == current.DocumentIndex && child.IsDocumentType)
            {
                // The identifiers come from the document node, not from the doctype child.
                var (publicId, systemId) = current.DoctypeIds;
                return string.Equals(child.NodeName, "html", StringComparison.OrdinalIgnoreCase) &&
                       string.IsNullOrEmpty(publicId) && string.IsNullOrEmpty(systemId);
            }
        }

        // A document with no doctype child in its own document never counts as HTML5.
        return false;
    }

    /// <summary>
    /// The backend node id of the node the outermost enclosing shadow root hangs from, or -1 when the node is not a
    /// shadow root or that root has no parent.
    /// </summary>
    public static int TreeScope(SnapshotNode node)
    {
        if (node.ShadowRootType is null)
            return -1;

        // The container the shadow root is attached to, so every root on a host shares a scope.
        var current = node;
        // Climbs through nested shadow roots in the same document so each one maps to the
        // outermost host.
        while (current.Parent is { ShadowRootType: not null, DocumentIndex: var index } p && index == node.DocumentIndex)
            current = p;

        // -1 also results when the outermost shadow root has no parent.
        return current.Parent is { BackendNodeId: var scope } ? scope : -1;
    }

    public static bool HasNoRoleAttribute(SnapshotNode element)
    {
        var role = element.Attr("role");
        // Only an absent or empty role counts; whitespace-only does not.
        return role is null or { Length: 0 };
    }

    public static bool HasPresentationalConflict(SnapshotNode element) =>
        ParseLeadingInt(element.Attr("tabindex")) is not null || AriaRuleSupport.HasGlobalAriaAttribute(element);

    /// <summary>Whether any element the element's <c>aria-labelledby</c> resolves to has text, without building the label's text.</summary>
    public static bool LabelledByHasText(SnapshotNode element, CancellationToken cancellationToken)
    {
        var value = element.Attr("aria-labelledby");
        if (IsBlank(value))
            return false;

        var index = IdIndex.Of(element.Snapshot, cancellationToken);
        // Splitting on null separates at any .NET whitespace; the element passed to index.All
        // serves as the lookup context for each id.
        return value!.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Any(
            id => index.All(element, id).Any(n => !IsBlank(n.Text())));
    }

    /// <summary>Pushes a node's children in the given document for the pre-order walk, last child first.</summary>
    private static void PushChildren(SnapshotNode node, int document, Stack<SnapshotNode> stack)
    {
        var children = node.Children;
        for (var index = children.Count - 1; index >= 0; index--)
        {
            // Pushed in reverse so the first child is popped first, giving document order.
            if (children[index].DocumentIndex == document)
                stack.Push(children[index]);
        }
    }

    /// <summary>The cancellation check interval of <see cref="DescendantsInDocument"/>'s walk.</summary>
    private const int CancellationCheckEvery = 1024;

    private const string GenericRole = "generic";
    private const string ImageRole = "image";

    /// <summary>JavaScript's whitespace: what .NET counts as whitespace except U+0085, plus U+FEFF.</summary>
    private static bool IsJsWhiteSpace(char c) => c != '\u0085' && (char.IsWhiteSpace(c) || c == '\uFEFF');
}
