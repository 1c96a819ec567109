/*
 * Reports non-html elements that carry their own lang or xml:lang whose value HtmlLangValidRule
 * judges invalid, that are visible to screen readers and that contain perceivable content. The
 * conditions short-circuit, so the subtree scan in HasPerceivableContent runs only for elements
 * passing every earlier check.
 */
namespace Dalrotix.Core.Accessibility.Rules
{
	internal sealed class ValidLangRule : IAccessibilityRule
	{
		public string Id => "valid-lang";

		public IReadOnlyCollection<string> Tags => ["cat.language", "wcag2aa", "wcag312", "TTv5", "TT11.b",
			"EN-301-549", "EN-9.3.1.2", "ACT"];

		public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

		public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot,
			CancellationToken cancellationToken) => snapshot.Descendants(cancellationToken).Where(node =>
			node.IsElement && !node.IsElementNamed("html") && HasOwnLang(node) &&
			HtmlLangValidRule.HasInvalidLang(node) && SnapshotVisibility.IsVisibleToScreenReaders(node) &&
			HasPerceivableContent(node, cancellationToken));

		private static bool HasOwnLang(SnapshotNode element) =>
			element.Attr("lang") is { Length: > 0 } || element.Attr("xml:lang") is { Length: > 0 };

		private static bool HasPerceivableContent(SnapshotNode element, CancellationToken cancellationToken)
		{
			// This is a depth-first scan of the same-document subtree, using an explicit stack
			// instead of recursion.
			var scan = new Stack<SnapshotNode>(element.Children.Where(child =>
				child.DocumentIndex == element.DocumentIndex));
			var visited = 0;
			while (scan.Count > 0)
			{
				// Cancellation is polled every 1024 nodes, not on every pop.
				if (++visited % 1024 == 0)
				{
					cancellationToken.ThrowIfCancellationRequested();
				}

				var node = scan.Pop();
				if (node.IsText)
				{
					if (!RuleSupport.IsBlank(node.NodeValue) && !SnapshotVisibility.IsHiddenForEveryone(node))
					{
						return true;
					}

					continue;
				}

				// A descendant with its own language attribute is skipped along with its whole
				// subtree, so its text never counts toward this element.
				if (!node.IsElement || HasOwnLang(node))
				{
					continue;
				}

				// Images and image inputs count through a non-blank alt when they are visible.
				if ((node.IsElementNamed("img") ||
				     (node.IsElementNamed("input") &&
				      string.Equals(node.Attr("type"), "image", StringComparison.OrdinalIgnoreCase))) &&
				    !RuleSupport.IsBlank(node.Attr("alt")) && SnapshotVisibility.IsVisibleToScreenReaders(node))
				{
					return true;
				}

				foreach (var child in node.Children)
				{
					if (child.DocumentIndex == element.DocumentIndex)
					{
						scan.Push(child);
					}
				}
			}

			return false;
		}
	}
}
