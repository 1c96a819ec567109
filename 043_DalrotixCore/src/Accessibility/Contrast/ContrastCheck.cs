using Dalrotix.Core.Accessibility.Rules;

namespace Dalrotix.Core.Accessibility.Contrast;

/// <summary>
/// The foreground/background contrast checking shared by the contrast rules. It walks the whole
/// snapshot and measures every element holding a visibly laid out line of text against the
/// opaque background beneath it.
/// </summary>
internal static class ContrastCheck
{
	public static readonly IReadOnlyCollection<string> Styles = [.. SnapshotVisibility.Styles,
		"color", "background-color", "background-image", "font-size", "font-weight", "overflow-x", "overflow-y",
		"text-shadow", "-webkit-text-stroke-width", "-webkit-text-stroke-color"];

	public const SnapshotNeeds Needs = SnapshotNeeds.Colours | SnapshotNeeds.Bounds;

	internal const double NegligibleOffset = 0.5;
	internal const double StrokeEm = 0.03;

	/// <summary>
	/// The text elements failing contrast, in document order. Elements whose ratio falls below
	/// <paramref name="atLeastNormal"/> (or <paramref name="atLeastLarge"/> for large text) are left out.
	/// </summary>
	public static IEnumerable<SnapshotNode> Failing(
		AccessibilitySnapshot snapshot,
		double normal,
		double large,
		CancellationToken cancellationToken,
		double atLeastNormal = 0,
		double atLeastLarge = 0)
	{
		// Built once up front so each text element does set lookups instead of rescanning the
		// tree.
		var disabled = DisabledControls.Of(snapshot, cancellationToken);
		var checkedElements = new HashSet<SnapshotNode>();
		foreach (var node in snapshot.Descendants(cancellationToken))
		{
			if (!node.IsText || node.Parent is not { IsElement: true } element)
			{
				continue;
			}
			// One verdict per element, however many text children it has.
			if (!checkedElements.Add(element))
			{
				continue;
			}

			var ratio = Ratio(element, disabled);
			if (ratio is null)
			{
				continue;
			}

			// Reported only below the threshold and at or above the floor. With the default floors
			// of 0, every failing element is kept.
			if (ratio.Value.ratio < (ratio.Value.large ? large : normal))
			{
				if (ratio.Value.ratio >= (ratio.Value.large ? atLeastLarge : atLeastNormal))
				{
					yield return element;
				}
			}
		}
	}

	private static (double ratio, bool large)? Ratio(SnapshotNode element, DisabledControls disabled)
	{
		if (element.Layout is not { } layout
			|| IsExcluded(element, disabled)
			|| !SnapshotVisibility.IsVisibleToScreenReaders(element)
			|| VisibleText(element) is not { } text)
		{
			return null;
		}

		// A text-shadow other than a plain outline leaves the contrast undecided.
		var shadow = layout.Style("text-shadow") is { } s && s != "none" ? s : null;
		if (shadow != null && !IsIgnoredShadow(shadow))
		{
			return null;
		}

		// The text sits on its blended background, or else on the nearest opaque background up the tree.
		var background = ContrastColour.Parse(layout.BlendedBackground) ?? AncestorBackground(element);
		// A translucent or unreadable background, or an unreadable text colour or stroke, leaves
		// the element undecided rather than failing it.
		if (background is not { } back || !back.IsOpaque ||
			ContrastColour.Parse(layout.Style("color")) is not { } colour0 ||
			Stroked(colour0, back, layout, Px(layout.Style("font-size")) ?? 16) is not { } colour)
		{
			return null;
		}

		// A painting shadow shows through translucent text, so the contrast is undecided.
		if (shadow != null && PaintsShadow(shadow) &&
			Stroked(colour0, ContrastColour.Transparent, layout, Px(layout.Style("font-size")) ?? 16) is { IsOpaque: false })
		{
			return null;
		}

		// Element opacity scales the text alpha. Text that ends up fully transparent is not
		// judged.
		var top = colour.WithOpacity(layout.TextOpacity ?? 1);
		if (top.A <= 0)
		{
			return null;
		}

		// Translucent text is composited onto the background first, so what gets measured is the
		// colour actually seen.
		var ratio = ContrastColour.ContrastRatio(top.Over(back), back);
		// Text the same colour as its background is left undecided, not reported.
		if (IsEqualRatio(ratio))
		{
			return null;
		}

		return (ratio, IsLargeText(
			Px(layout.Style("font-size")) ?? 16,
			double.TryParse(layout.Style("font-weight"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var weight)
				? weight
				: 400));
	}

	/// <summary>
	/// Whether the ratio, truncated to two decimals, is 1: text and background are the same
	/// colour, <c>floor(ratio * 100) / 100 &lt;= 1</c>.
	/// </summary>
	internal static bool IsEqualRatio(double ratio)
		=> Math.Floor(ratio * 100) / 100 <= 1;

	/// <summary>Whether the trimmed text is a single character.</summary>
	internal static bool IsShortText(string ownText)
		=> RuleSupport.JsTrim(ownText).Length == 1;

	/// <summary>
	/// Large text: 18pt, or bold from 14pt up, the pixel size converted to points.
	/// </summary>
	internal static bool IsLargeText(double px, double weight)
	{
		// Points are px * 72 / 96, with the ceiling taken on 72 * px. So 24px gives exactly 18pt,
		// and 18.66px rounds up to 1344 / 96 = 14pt.
		var points = Math.Ceiling(72 * px) / 96;
		return points >= 18 || weight >= 700 && points >= 14;
	}

	/// <summary>
	/// Whether the element or one of its ancestors in the same document is a disabled fieldset.
	/// </summary>
	internal static bool IsInDisabledFieldset(SnapshotNode element)
	{
		// The walk stops at the document boundary, so a fieldset in an enclosing document does not
		// count.
		for (SnapshotNode? node = element; node is { IsElement: true } ancestor && ancestor.DocumentIndex == element.DocumentIndex; node = ancestor.Parent)
		{
			if (ancestor.IsElementNamed("fieldset") && ancestor.Attr("disabled") != null)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// A text-shadow the background check disregards: unblurred layers that each move along at most
	/// one axis, every colour keeping to one direction on a single axis - an outline.
	/// </summary>
	internal static bool IsIgnoredShadow(string shadow)
	{
		var direction = new Dictionary<string, (int? X, int? Y)>(StringComparer.Ordinal);
		foreach (var (colour, lengths) in Shadows(shadow))
		{
			// Both offsets must be readable px lengths, and any blur must be exactly zero.
			if (lengths.Count < 2 || lengths.Any(length => length is null) || lengths.Count > 2 && lengths[2] != 0)
			{
				return false;
			}

			var x = lengths[0]!.Value;
			var y = lengths[1]!.Value;
			// Offsets of at most 0.5px count as no movement on that axis.
			var moveX = Math.Abs(x) > NegligibleOffset;
			var moveY = Math.Abs(y) > NegligibleOffset;
			if (moveX && moveY)
			{
				return false;
			}

			// For each colour, the first sign seen on an axis is recorded. Later layers of that
			// colour must move the same way.
			var (sx, sy) = direction.GetValueOrDefault(colour);
			if (moveX && !SameWay(ref sx, Math.Sign(x)) || moveY && !SameWay(ref sy, Math.Sign(y)))
			{
				return false;
			}

			direction[colour] = (sx, sy);
		}

		// A colour that moved along both axes, even in separate layers, is not an outline.
		return direction.Values.All(s => s.X == null || s.Y == null);
	}

	/// <summary>Whether any layer of a text-shadow paints: an unreadable colour counts, a fully transparent one does not.</summary>
	internal static bool PaintsShadow(string shadow) => Shadows(shadow)
		.Any(s => ContrastColour.Parse(s.Colour) is not { } colour || colour.A > 0);

	/// <summary>Splits a text-shadow list into its comma-separated layers: the colour (the parts without a px length) and the lengths.</summary>
	private static IEnumerable<(string Colour, List<double?> Lengths)> Shadows(string shadow)
	{
		var depth = 0;
		var start = 0;
		// The loop runs one past the end with a virtual comma to emit the last layer. Depth keeps
		// commas inside rgba() from splitting a layer.
		for (var i = 0; i <= shadow.Length; i++)
		{
			var character = i < shadow.Length ? shadow[i] : ',';
			depth += character switch { '(' => 1, ')' => -1, _ => 0 };
			if (character != ',' || depth != 0)
			{
				continue;
			}

			var parts = shadow[start..i].Split(' ', StringSplitOptions.RemoveEmptyEntries);
			start = i + 1;
			yield return (
				string.Join(' ', parts.Where(part => !part.EndsWith("px", StringComparison.Ordinal))),
				parts.Where(part => part.EndsWith("px", StringComparison.Ordinal)).Select(Px).ToList());
		}
	}

	private static bool SameWay(ref int? sign, int next)
	{
		// The first sign on an axis is adopted. Any later sign must equal it.
		sign ??= next;
		return sign == next;
	}

	/// <summary>
	/// The text colour with the element's -webkit-text-stroke applied.
	/// </summary>
	internal static ContrastColour? Stroked(ContrastColour colour, ContrastColour back, SnapshotLayout layout, double fontSize)
		=> Stroked(colour, back, layout.Style("-webkit-text-stroke-width"), layout.Style("-webkit-text-stroke-color"), fontSize);

	/// <summary>
	/// A missing or zero width, or a stroke narrower than <see cref="StrokeEm"/> of the font size,
	/// leaves the colour alone; a wider stroke is composited over the text unless it is fully
	/// transparent. Null when the width or the stroke colour cannot be read.
	/// </summary>
	internal static ContrastColour? Stroked(ContrastColour colour, ContrastColour back, string? width, string? strokeColour, double fontSize)
	{
		// A width given in anything but px cannot be read, so the result is null and the element
		// stays undecided.
		var w = width is null or "0px" ? 0.0 : Px(width);
		if (w is null)
		{
			return null;
		}

		// For example, with a 16px font a stroke thinner than 0.48px is ignored.
		if (w < StrokeEm * fontSize)
		{
			return colour;
		}

		return ContrastColour.Parse(strokeColour) is not { } stroke
			? null
			: stroke.A <= 0 ? colour : stroke.Over(colour.Over(back));
	}

	/// <summary>
	/// The nearest ancestor in the same document whose own background is opaque. Stops with none
	/// on a background-image, a colour that cannot be read, or a translucent colour.
	/// </summary>
	private static ContrastColour? AncestorBackground(SnapshotNode element)
	{
		for (SnapshotNode? node = element; node is { IsElement: true } ancestor && ancestor.DocumentIndex == element.DocumentIndex; node = ancestor.Parent)
		{
			if (ancestor.Layout is not { } layout)
			{
				// Ancestors without layout data are passed over; the walk continues upward.
				continue;
			}

			if (layout.Style("background-image") is { } image && image != "none")
			{
				return null;
			}

			if (ContrastColour.Parse(layout.Style("background-color")) is not { } colour)
			{
				return null;
			}

			// A translucent colour ends the walk; a fully transparent one is skipped.
			if (colour.IsOpaque)
			{
				return colour;
			}

			// Only alpha exactly 0 lets the walk continue past this ancestor.
			if (colour.A > 0)
			{
				return null;
			}
		}

		return null;
	}

	/// <summary>
	/// The first text child of the element holding a letter or digit whose laid out box is not
	/// empty and not clipped away by an ancestor. None when the element's own text is a single character.
	/// </summary>
	private static SnapshotNode? VisibleText(SnapshotNode element)
	{
		// Only the element's own text children in its document are joined. Text in descendant
		// elements does not count.
		if (IsShortText(string.Concat(element.Children
			.Where(c => c.IsText && c.DocumentIndex == element.DocumentIndex)
			.Select(c => c.NodeValue))))
		{
			return null;
		}

		foreach (var child in element.Children)
		{
			if (!child.IsText || child.DocumentIndex != element.DocumentIndex ||
				!(child.NodeValue ?? "").Any(char.IsLetterOrDigit))
			{
				continue;
			}

			// Bounds are x, y, width, height. A zero-width or zero-height box is not laid out
			// visibly.
			if (child.Layout is not { } layout || layout.Bounds.Length != 4 || layout.Bounds[2] <= 0)
			{
				continue;
			}

			if (layout.Bounds[3] <= 0 || IsClipped(element, layout.Bounds))
			{
				continue;
			}

			return child;
		}

		return null;
	}

	private static bool IsClipped(SnapshotNode element, ReadOnlySpan<double> text)
	{
		for (SnapshotNode? node = element; node is { IsElement: true } ancestor && ancestor.DocumentIndex == element.DocumentIndex; node = ancestor.Parent)
		{
			if (ancestor.Layout is not { } layout || layout.Bounds.Length != 4)
			{
				continue;
			}

			var clips = layout.Style("overflow-x") is not (null or "visible")
				|| layout.Style("overflow-y") is not (null or "visible");
			var box = layout.Bounds;
			// Axis-aligned overlap test. Text that lies wholly outside a clipping ancestor's box
			// is hidden by it.
			if (clips && !(text[0] < box[0] + box[2] && box[0] < text[0] + text[2]
				&& text[1] < box[1] + box[3] && box[1] < text[1] + text[3]))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// An element held out of the check: one inside a disabled fieldset, a form control or anything
	/// inside one, anything under an aria-disabled element or a disabled control, a label of a
	/// disabled control, or an element a disabled control names by aria-labelledby.
	/// </summary>
	private static bool IsExcluded(SnapshotNode element, DisabledControls disabled)
	{
		if (IsInDisabledFieldset(element))
		{
			return true;
		}

		// Unlike the fieldset walk, this one crosses document boundaries. Non-element nodes are
		// skipped without stopping it.
		for (SnapshotNode? node = element; node is { } ancestor; node = ancestor.Parent)
		{
			if (!ancestor.IsElement)
			{
				continue;
			}

			// Text inside form controls is not checked.
			if (ancestor.IsElementNamed("input") || ancestor.IsElementNamed("select")
				|| ancestor.IsElementNamed("textarea") || ancestor.IsElementNamed("option"))
			{
				return true;
			}

			if (string.Equals(ancestor.Attr("aria-disabled"), "true", StringComparison.OrdinalIgnoreCase) || IsDisabledControl(ancestor))
			{
				return true;
			}

			if (ancestor.IsElementNamed("label") && disabled.IsLabelOfDisabled(ancestor))
			{
				return true;
			}
		}

		// An element a disabled control names by its aria-labelledby is disabled the same way.
		// Only the element itself counts, not its ancestors.
		return disabled.IsNamedByDisabled(element);
	}

	private static bool IsDisabledControl(SnapshotNode element)
		=> element.Attr("disabled") != null
			&& (element.IsElementNamed("input") || element.IsElementNamed("button")
				|| element.IsElementNamed("select") || element.IsElementNamed("textarea"));

	/// <summary>
	/// The document's disabled controls, with their ids, the ids they are labelled by and the label
	/// elements holding them. Built once per check, so every text element reads a field instead of
	/// repeating whole-tree scans.
	/// </summary>
	private sealed class DisabledControls
	{
		private readonly HashSet<(int Document, string Id)> _controlIds = [];
		private readonly HashSet<(int Document, string Id)> _labelledByIds = [];
		private readonly HashSet<SnapshotNode> _labelsHolding = [];

		public static DisabledControls Of(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
		{
			var result = new DisabledControls();
			foreach (var node in snapshot.Descendants(cancellationToken))
			{
				if (!node.IsElement || !IsDisabledControl(node))
				{
					continue;
				}

				// An empty id cannot be referenced, so it is not recorded.
				if (node.Attr("id") is { Length: > 0 } id)
				{
					result._controlIds.Add((node.DocumentIndex, id));
				}

				// Every id the aria-labelledby list holds.
				foreach (var token in (node.Attr("aria-labelledby") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
				{
					result._labelledByIds.Add((node.DocumentIndex, token));
				}

				// Every enclosing label in the same document.
				for (SnapshotNode? ancestor = node.Parent; ancestor is { } p && p.IsElement && p.DocumentIndex == node.DocumentIndex; ancestor = p.Parent)
				{
					if (p.IsElementNamed("label"))
					{
						result._labelsHolding.Add(p);
					}
				}
			}

			return result;
		}

		public bool IsLabelOfDisabled(SnapshotNode label)
			=> _labelsHolding.Contains(label)
			|| label.Attr("for") is { Length: > 0 } referenced && _controlIds.Contains((label.DocumentIndex, referenced));

		public bool IsNamedByDisabled(SnapshotNode element)
			=> element.Attr("id") is { Length: > 0 } id && _labelledByIds.Contains((element.DocumentIndex, id));
	}

	/// <summary>A length in px, or null when the value is not one.</summary>
	private static double? Px(string? value)
		=> value is not null && value.EndsWith("px", StringComparison.Ordinal)
			&& double.TryParse(value[..^2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var px)
				? px
				: null;
}
