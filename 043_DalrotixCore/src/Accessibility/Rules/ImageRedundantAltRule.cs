/*
 * Flags img elements whose computed name exactly matches the visible text of their nearest
 * enclosing button, link, paragraph, table cell or list item. Evaluate filters images by role and
 * screen-reader visibility. It builds the name from aria-labelledby, aria-label, alt or title
 * through Name and LabelledByText. It then compares that name with VisibleText of the ancestor
 * that Container finds. Both sides go through Normalise, so spacing and case differences do not
 * prevent a match.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Dalrotix.Core.Accessibility.Rules
{
	internal sealed partial class ImageRedundantAltRule : IAccessibilityRule
	{
		public string Id => "image-redundant-alt";

		public IReadOnlyCollection<string> Tags => ["cat.text-alternatives", "best-practice"];

		public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

		public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot,
			CancellationToken cancellationToken) => snapshot.Descendants(cancellationToken).Where(node =>
		{
			if (!node.IsElementNamed("img") || !Applies(node))
			{
				return false;
			}

			// The id index is passed as a factory, so IdIndex.Of runs only when an image has a
			// non-blank aria-labelledby.
			var name = Name(node, () => IdIndex.Of(snapshot, cancellationToken), cancellationToken);
			if (name == null || !SnapshotVisibility.IsVisibleToScreenReaders(node) ||
			    Container(node) is not { } container)
			{
				return false;
			}

			// The comparison is ordinal equality of two normalised strings. For example, alt
			// "Home" inside an a with an href and the text "home" gives "home" on both sides, so
			// the image is reported.
			return string.Equals(name, VisibleText(container, cancellationToken), StringComparison.Ordinal);
		}).ToList();

		/// <summary>
		/// Images with role=button are never checked. Those with none or presentation count only
		/// when RuleSupport reports a conflict, and every other role applies.
		/// </summary>
		private static bool Applies(SnapshotNode image) => image.Attr("role") switch
		{
			"button" => false,
			"none" or "presentation" => RuleSupport.HasPresentationalConflict(image),
			_ => true
		};

		// aria-labelledby beats aria-label which beats alt; title only when nothing else names the image.
		private static string? Name(SnapshotNode image, Func<IdIndex> ids, CancellationToken cancellationToken)
		{
			var explicitName = LabelledByText(image, ids, cancellationToken);
			// Each pass tests the value already held before reading the next attribute, so title
			// is read only when every earlier source was blank. Example: aria-label "  " with alt
			// "Logo" gives "logo".
			foreach (var attribute in new[] { "aria-label", "alt", "title" })
			{
				if (!RuleSupport.IsBlank(explicitName))
				{
					break;
				}

				explicitName = image.Attr(attribute);
			}

			return RuleSupport.IsBlank(explicitName) ? null : Normalise(explicitName);
		}

		private static string? LabelledByText(SnapshotNode image, Func<IdIndex> ids,
			CancellationToken cancellationToken)
		{
			var references = image.Attr("aria-labelledby");
			if (RuleSupport.IsBlank(references))
			{
				return null;
			}

			var pieces = new List<string>();
			// A null separator array splits on whitespace. Each id uses only its first match, and
			// unmatched ids add nothing, so with no matches this returns null and Name falls back
			// to aria-label.
			foreach (var reference in references!.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
			{
				foreach (var target in ids().InTree(image, reference).Take(1))
				{
					var piece = new StringBuilder();
					// A hidden target is read in full, including hidden descendants.
					LabelText(target, !SnapshotVisibility.IsVisibleToScreenReaders(target), piece, cancellationToken);
					pieces.Add(piece.ToString());
				}
			}

			return pieces.Count > 0 ? string.Join(" ", pieces) : null;
		}

		private static void LabelText(SnapshotNode node, bool keepHidden, StringBuilder text,
			CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (node.IsText)
			{
				text.Append(node.NodeValue);
				return;
			}

			if (!node.IsElement || (!keepHidden && !SnapshotVisibility.IsVisibleToScreenReaders(node)))
			{
				return;
			}

			if (node.Attr("aria-label") is { Length: > 0 } label)
			{
				text.Append(label);
				return;
			}

			// An img or input contributes its alt or value and does not descend.
			if (node.IsElementNamed("img") || node.IsElementNamed("input"))
			{
				// The padding spaces keep alt or value text apart from neighbouring text.
				text.Append(' ').Append(node.Attr(node.IsElementNamed("img") ? "alt" : "value")).Append(' ');
				return;
			}

			var start = text.Length;
			foreach (var child in node.Children)
			{
				if (child.DocumentIndex == node.DocumentIndex)
				{
					LabelText(child, keepHidden, text, cancellationToken);
				}
			}

			// Blank content falls back to the title attribute.
			if (RuleSupport.IsBlank(text.ToString(start, text.Length - start)) &&
			    node.Attr("title") is { } fallback && !RuleSupport.IsBlank(fallback))
			{
				// Truncating back to start drops the blank content before the title is written.
				text.Length = start;
				text.Append(fallback);
			}
		}

		// CRLF becomes LF, U+00A0 folds to a space, runs of spaces collapse, JS-style trim, lowercase.
		internal static string Normalise(string value) =>
			RuleSupport.JsTrim(Spaces().Replace(
				value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\u00A0', ' '), " ")).ToLowerInvariant();

		// The nearest button, link, paragraph, table cell or list item in the same document.
		private static SnapshotNode? Container(SnapshotNode image)
		{
			// The walk stops at the first non-element ancestor or one from another document, and
			// returns null if nothing matched before that.
			for (SnapshotNode? ancestor = image.Parent;
			     ancestor is { IsElement: true } node && node.DocumentIndex == image.DocumentIndex;
			     ancestor = node.Parent)
			{
				// A link counts only when it has an href.
				if (node.IsElementNamed("button") || node.IsElementNamed("p") || node.IsElementNamed("th") ||
				    node.IsElementNamed("td") || node.IsElementNamed("li") ||
				    string.Equals(node.Attr("role"), "button", StringComparison.Ordinal) ||
				    (node.IsElementNamed("a") && node.Attr("href") != null))
				{
					return node;
				}
			}

			return null;
		}

		private static string VisibleText(SnapshotNode container, CancellationToken cancellationToken)
		{
			var text = new StringBuilder();
			foreach (var node in RuleSupport.DescendantsInDocument(container, cancellationToken))
			{
				// Visibility is judged by each text node's parent.
				if (node.IsText && node.Parent is { } parent && SnapshotVisibility.IsVisibleToScreenReaders(parent))
				{
					text.Append(node.NodeValue);
				}
			}

			return Normalise(text.ToString());
		}

		/// <summary>
		/// Only runs of literal spaces collapse; tabs and newlines stay as they are.
		/// </summary>
		[GeneratedRegex(" {2,}")]
		private static partial Regex Spaces();
	}
}
