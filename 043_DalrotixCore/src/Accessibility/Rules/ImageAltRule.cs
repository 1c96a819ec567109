namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// H37: images must carry a text alternative. A purely visual image must have an empty
/// <c>alt=""</c>, and an accessible name arriving through <c>aria-label</c>, <c>aria-labelledby</c>
/// or <c>title</c> counts just as <c>alt</c> does. Pass also requires the image not be hidden from
/// assistive technology; visibility is evaluated as the user's screen reader does.
/// </summary>
internal sealed partial class ImageAltRule : IAccessibilityRule
{
	/// <summary>
	/// Ordinal comparison: roles are expected already trimmed and lower-cased, as ExplicitRole
	/// produces.
	/// </summary>
	internal static readonly IReadOnlySet<string> ImageLikeRoles = new HashSet<string>(StringComparer.Ordinal)
	{
		"alertdialog",
		"application",
		"button",
		"checkbox",
		"combobox",
		"dialog",
		"generic",
		"image",
		"img",
		"link",
		"listbox",
		"menuitem",
		"menuitemcheckbox",
		"menuitemradio",
		"meter",
		"option",
		"progressbar",
		"radio",
		"searchbox",
		"slider",
		"spinbutton",
		"switch",
		"textbox",
		"toolbar",
		"treeitem",
	};

	public string Id => "image-alt";

	public IReadOnlyCollection<string> Tags =>
		["cat.text-alternatives", "wcag2a", "wcag111", "section508", "section508.22.a", "TTv5", "TT7.a", "TT7.b",
			"EN-301-549", "EN-9.1.1.1", "ACT"];

	public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

	public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
	{
		// One Labels per evaluation, so the id index and the has-text results are shared across
		// every image on the page.
		var labels = new Labels(snapshot, cancellationToken);
		return snapshot.Descendants(cancellationToken)
			.Where(n =>
				n.IsElement
				&& n.IsElementNamed("img")
				&& SnapshotVisibility.IsVisibleToScreenReaders(n)
				&& Applies(n)
				&& !HasTextAlternative(n, labels))
			.ToList();
	}

	/// <summary>
	/// The element's explicit <c>role</c>, trimmed and lower-cased, when it names a concrete ARIA
	/// role; null when it is blank, unknown, abstract or a <c>doc-</c> role.
	/// </summary>
	private static string? ExplicitRole(SnapshotNode element)
	{
		var role = element.Attr("role");
		// A missing or blank role gives null, and the trim below only ever sees a non-blank value.
		if (RuleSupport.IsBlank(role))
		{
			return null;
		}

		// Trimmed the way script trims and lower-cased, so " IMG " is looked up as "img".
		var normalized = RuleSupport.JsTrim(role!).ToLowerInvariant();
		// A role unknown to the ARIA tables, abstract or from the doc- set counts as no role at
		// all.
		if (!Dalrotix.Core.Accessibility.Aria.AriaTables.Default.TryGetRole(normalized, out var ariaRole)
			|| ariaRole.IsAbstract
			|| normalized.StartsWith("doc-", StringComparison.Ordinal))
		{
			return null;
		}
		return normalized;
	}

	/// <summary>
	/// Whether the rule governs the image: one with no concrete explicit role, a presentational
	/// role, or an image-like one; any other explicit role takes it out.
	/// </summary>
	private static bool Applies(SnapshotNode image) =>
		ExplicitRole(image) is not { } role || role is "none" or "presentation" || ImageLikeRoles.Contains(role);

	/// <summary>
	/// Whether the image carries an accessible name: <c>alt</c>, a non-blank
	/// <c>aria-label</c> or <c>title</c>, or a resolving <c>aria-labelledby</c>. These are the pieces of
	/// accessible-name computation the snapshot offers without a full AAM pass.
	/// </summary>
	private static bool HasTextAlternative(SnapshotNode image, Labels labels) =>
		!RuleSupport.IsBlank(image.Attr("alt"))
		|| !RuleSupport.IsBlank(image.Attr("aria-label"))
		|| !RuleSupport.IsBlank(image.Attr("title"))
		|| (!RuleSupport.IsBlank(image.Attr("aria-labelledby"))
			&& image.Attr("aria-labelledby")!.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
				.Any(id => labels.Named(image, id).Any(labels.HasText)));

	/// <summary>
	/// Whether a labelling element carries text: an <c>aria-label</c>, text of its own, or an
	/// image with an <c>alt</c> within it.
	/// </summary>
	private static bool HasLabelText(SnapshotNode element, CancellationToken cancellationToken) =>
		!RuleSupport.IsBlank(element.Attr("aria-label")) ||
		!RuleSupport.IsBlank(element.Text()) ||
		RuleSupport.DescendantsInDocument(element, cancellationToken)
			.Any(n => n.IsElementNamed("img") && !RuleSupport.IsBlank(n.Attr("alt")));

	/// <summary>
	/// The elements an image's <c>aria-labelledby</c> points to, with whether each carries text
	/// cached, so the document is indexed once rather than once per labelling element.
	/// </summary>
	private sealed class Labels
	{
		private readonly AccessibilitySnapshot _snapshot;
		private readonly CancellationToken _cancellationToken;
		private readonly Dictionary<SnapshotNode, bool> _hasText = new();
		/// <summary>
		/// Built only when some image has aria-labelledby, so pages without one never index ids.
		/// </summary>
		private IdIndex? _ids;

		public Labels(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
		{
			_snapshot = snapshot;
			_cancellationToken = cancellationToken;
		}

		/// <summary>
		/// The targets of <paramref name="from"/>'s pointers to <paramref name="id"/>, within its
		/// tree: elements of another tree are not derived from for a name, and a repeated id takes
		/// each of them.
		/// </summary>
		public IEnumerable<SnapshotNode> Named(SnapshotNode from, string id) =>
			(_ids ??= IdIndex.Of(_snapshot, _cancellationToken)).InTree(from, id);

		public bool HasText(SnapshotNode element)
		{
			// Cached per element, so a label shared by many images is walked once.
			if (!_hasText.TryGetValue(element, out var hasText))
			{
				// A label with no text of its own still counts when it holds an image with a
				// non-blank alt.
				hasText = HasLabelText(element, _cancellationToken);
				_hasText[element] = hasText;
			}
			return hasText;
		}
	}
}
