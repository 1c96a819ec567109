using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// label-title-only: a form field whose only label is its <c>title</c> or
/// <c>aria-describedby</c>. Neither is a label, so the field is reported where nothing else
/// names it.
/// </summary>
internal sealed class LabelTitleOnlyRule : IAccessibilityRule
{
	/// <summary>
	/// The <c>input</c> types this rule does not treat as form fields.
	/// </summary>
	private static readonly HashSet<string> UnlabelledInputTypes = new(StringComparer.OrdinalIgnoreCase)
	{
		"button",
		"hidden",
		"image",
		"reset",
		"submit",
	};

	public string Id => "label-title-only";

	public IReadOnlyCollection<string> Tags => ["cat.forms", "best-practice"];

	public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

	/// <summary>
	/// The label elements and id targets of the document, gathered once rather than walking the
	/// tree for every field that carries a title.
	/// </summary>
	private sealed class FieldLabels
	{
		private readonly AccessibilitySnapshot _snapshot;
		private readonly CancellationToken _cancellationToken;
		private List<SnapshotNode>? _elements;
		public FieldLabels(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
		{
			_snapshot = snapshot;
			_cancellationToken = cancellationToken;
		}

		/// <summary>
		/// Built on first use only, and only when a field has an id to match against a label's for.
		/// </summary>
		private List<SnapshotNode> Elements =>
			_elements ??= _snapshot.Descendants(_cancellationToken).Where(n => n.IsElement).ToList();

		/// <summary>
		/// The elements <paramref name="id"/> resolves to, including those of a
		/// duplicated id — a pointer to a repeated id takes each of them.
		/// </summary>
		public IEnumerable<SnapshotNode> Named(SnapshotNode field, string id) =>
			IdIndex.Of(_snapshot, _cancellationToken).All(field, id);

		/// <summary>
		/// Only labels of the field's own document, so a label inside a frame never names a field
		/// outside it.
		/// </summary>
		public IEnumerable<SnapshotNode> Labels(int document) =>
			Elements.Where(n => n.DocumentIndex == document && n.IsElementNamed("label"));
	}

	public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
	{
		var ids = new FieldLabels(snapshot, cancellationToken);
		return snapshot.Descendants(cancellationToken)
			.Where(n =>
				IsField(n) &&
				(!RuleSupport.IsBlank(n.Attr("title")) || !RuleSupport.IsBlank(n.Attr("aria-describedby"))) &&
				SnapshotVisibility.IsVisibleToScreenReaders(n) &&
				!HasLabel(n, ids))
			.ToList();
	}

	private static bool IsField(SnapshotNode node)
	{
		if (node.IsElementNamed("select") || node.IsElementNamed("textarea"))
		{
			return true;
		}

		return node.IsElementNamed("input") &&
				!UnlabelledInputTypes.Contains(node.Attr("type")?.Trim() ?? "");
	}

	private static bool HasLabel(SnapshotNode field, FieldLabels ids)
	{
		if (!RuleSupport.IsBlank(field.Attr("aria-label")))
		{
			return true;
		}

		var labelledBy = field.Attr("aria-labelledby");
		if (labelledBy is not null &&
			labelledBy.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
				.Any(id => ids.Named(field, id).Any(l => !RuleSupport.IsBlank(l.Text()))))
		{
			return true;
		}

		// `field.parent?.closest('label')` — the nearest enclosing label names the field.
		for (var ancestor = field.Parent; ancestor is { } node && node.IsElement; ancestor = node.Parent)
		{
			if (node.IsElementNamed("label"))
			{
				// Only the nearest enclosing label decides; a blank one fails even if an outer
				// label has text.
				return !RuleSupport.IsBlank(node.Text());
			}
		}

		var fieldId = field.Attr("id");
		// An empty id matches no label; the for comparison is exact and case-sensitive.
		return !string.IsNullOrEmpty(fieldId) &&
				ids.Labels(field.DocumentIndex).Any(l => l.Attr("for") == fieldId && !RuleSupport.IsBlank(l.Text()));
	}
}
