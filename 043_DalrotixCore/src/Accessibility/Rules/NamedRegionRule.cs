namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// The landmark role an element takes, counting a <c>form</c> that has an accessible name.
/// </summary>
internal static class NamedLandmarks
{
	/// <summary>
	/// The [<c>role</c>] that [<paramref name="element"/>] names a landmark under — be that its
	/// explicit [<c>role</c>], its tag, or a form's accessible name — or null when it does not.
	/// </summary>
	public static string? Role(SnapshotNode element, CancellationToken cancellationToken)
	{
		// Explicit and native landmarks come first; only a form that takes none of those is
		// checked for a name.
		var role = Landmarks.EnclosingRole(element, cancellationToken);
		if (role != null)
		{
			return role;
		}

		// `form` is a landmark only when it has an accessible name and no explicit role.
		var isNamedForm = element.IsElementNamed("form") &&
																!(element.Attr("role") is { } form && form != "") &&
																AccessibleNames.HasName(element);
		return isNamedForm ? "form" : null;
	}
}

/// <summary>
/// region: page content must be contained in a landmark. Skip links count as contained, and the
/// content of a frame is checked as part of the page.
/// </summary>
internal sealed class RegionRule : IAccessibilityRule
{
	public string Id => "region";

	public IReadOnlyCollection<string> Tags => ["cat.keyboard", "best-practice"];

	public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

	// Attributes whose non-blank value makes an element count as content.
	private static readonly string[] Named = ["aria-label", "aria-labelledby", "title"];

	public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
	{
		var regions = new List<SnapshotNode>();
		// Only the first document node is the page; frame documents are reached from their frame
		// elements.
		var document = AccessibleNames.First(snapshot.Descendants(cancellationToken), n => n.IsDocument);
		var body = document is { } d ? Body(d) : null;
		// A page without html or body yields no results at all.
		if (body is not { } region)
		{
			return regions;
		}

		// Precomputed so the walk can descend into ancestors of landmarks instead of reporting
		// them whole.
		var holders = Holders(snapshot, cancellationToken);
		var pending = new Stack<SnapshotNode>();
		PushReachableChildren(region, pending);

		// A large page takes a while, so the scan checks for cancellation as it goes.
		var checkedNodes = 0;
		while (pending.Count > 0)
		{
			// Throws on every 1024th node, e.g. at nodes 1024 and 2048, keeping the check cheap.
			if (++checkedNodes % 1024 == 0)
			{
				cancellationToken.ThrowIfCancellationRequested();
			}

			var node = pending.Pop();
			// A landmark or skip link covers its whole subtree, so nothing inside it is pushed.
			if (NamedLandmarks.Role(node, cancellationToken) != null || IsSkipLink(node))
			{
				continue;
			}

			// A frame's content lies in its own document, which a screen reader enters as part
			// of the page.
			if (IsFrame(node))
			{
				// A frame with no document, or a document with no body, adds nothing and is not
				// reported itself.
				if (AccessibleNames.First(node.Children, c => c.IsDocument) is { } frame &&
					Body(frame) is { } framed)
				{
					PushReachableChildren(framed, pending);
				}
				continue;
			}

			// An ancestor of a landmark or frame is not content itself; its children are checked instead.
			if (holders.Contains(node))
			{
				PushChildren(node, pending);
				continue;
			}

			// The whole top-level subtree is reported as one node when any part of it is content.
			if (IsContent(node, cancellationToken))
			{
				regions.Add(node);
			}
		}

		return regions;
	}

	/// <summary>
	/// A body hidden from screen readers contributes nothing; otherwise its children are walked.
	/// </summary>
	private static void PushReachableChildren(SnapshotNode body, Stack<SnapshotNode> pending)
	{
		if (SnapshotVisibility.IsVisibleToScreenReaders(body))
		{
			PushChildren(body, pending);
		}
	}

	/// <summary>
	/// Every element above a landmark or a frame within its document — the nodes the walk
	/// passes through without reporting. Computed once instead of asking each element of the tree.
	/// </summary>
	private static HashSet<SnapshotNode> Holders(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
	{
		var holders = new HashSet<SnapshotNode>();
		foreach (var root in snapshot.Descendants(cancellationToken))
		{
			if (!root.IsElement || (!IsFrame(root) && NamedLandmarks.Role(root, cancellationToken) == null))
			{
				continue;
			}

			// Stops at an ancestor already recorded: everything above it is recorded too.
			for (var covered = root.Parent; covered is { } node && node.IsElement; covered = node.Parent)
			{
				// Breaking on an already recorded node keeps the total work linear in the number
				// of elements.
				if (node.DocumentIndex != root.DocumentIndex || !holders.Add(node))
				{
					break;
				}
			}
		}
		return holders;
	}

	/// <summary>
	/// Children pushed in reverse, so children are visited in document order.
	/// </summary>
	private static void PushChildren(SnapshotNode parent, Stack<SnapshotNode> pending)
	{
		var children = parent.Children;
		for (var i = children.Count - 1; i >= 0; i--)
		{
			// A screen reader cannot be handed a text node or a node of another tree on its own:
			// it is met through its enclosing element, or through that tree's document.
			if (children[i].IsElement &&
				children[i].DocumentIndex == parent.DocumentIndex &&
				!SnapshotVisibility.HidesSubtreeFromScreenReaders(children[i]) &&
				!SnapshotVisibility.IsInvisibleItself(children[i]))
			{
				pending.Push(children[i]);
			}
		}
	}

	private static bool IsFrame(SnapshotNode element) =>
		element.IsElementNamed("iframe") || element.IsElementNamed("frame");

	private static bool IsContent(SnapshotNode element, CancellationToken cancellationToken)
	{
		// Depth-first, in document order.
		var queue = new Stack<SnapshotNode>();
		queue.Push(element);

		// A large page takes a while, so the scan checks for cancellation as it goes.
		var checkedNodes = 0;
		while (queue.Count > 0)
		{
			if (++checkedNodes % 1024 == 0)
			{
				cancellationToken.ThrowIfCancellationRequested();
			}

			var node = queue.Pop();
			if (node.IsText)
			{
				// Text counts only when it was laid out, is non-blank and its parent is not itself
				// invisible.
				if (node.Layout != null &&
					!RuleSupport.IsBlank(node.NodeValue) &&
					node.Parent is { IsElement: true } parent &&
					!SnapshotVisibility.IsInvisibleItself(parent))
				{
					return true;
				}
				continue;
			}

			if (!SnapshotVisibility.IsInvisibleItself(node) && StandsForContent(node))
			{
				return true;
			}

			// reverse pushing keeps it in document order.
			var children = node.Children;
			for (var i = children.Count - 1; i >= 0; i--)
			{
				var child = children[i];
				// Text nodes are pushed as well so their layout can be checked; hidden subtrees
				// and other documents are skipped.
				if ((child.IsText || (child.IsElement && !SnapshotVisibility.HidesSubtreeFromScreenReaders(child))) && child.DocumentIndex == element.DocumentIndex)
				{
					queue.Push(child);
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Whether the page declares that this element is content, without resolving a computed
	/// accessible name:
	/// <list type="bullet">
	/// <item>an <c>img</c> is content unless it has <c>alt=""</c> or the role <c>none</c> or
	///       <c>presentation</c>, and is content anyway with a valid <c>tabindex</c> or a
	///       global ARIA attribute;</item>
	/// <item>any other element is content when it has a non-blank [<c>aria-label</c>],
	///       [<c>aria-labelledby</c>] or [<c>title</c>] and its role is not <c>none</c> or
	///       <c>presentation</c>.</item>
	/// </list>
	/// </summary>
	private static bool StandsForContent(SnapshotNode element)
	{
		// ExplicitRole is AccessibleNames', not this file's ImageAltRule helper.
		var noContent = AccessibleNames.ExplicitRole(element) is "none" or "presentation";
		if (element.IsElementNamed("img"))
		{
			// Any leading integer counts, including a negative tabindex.
			var focusableOrAria = RuleSupport.ParseLeadingInt(element.Attr("tabindex")).HasValue
				|| Dalrotix.Core.Accessibility.Aria.AriaTables.Default.GlobalAttributes.Any(a => element.Attr(a) != null);
			// alt="" must be exactly empty; a blank alt of spaces leaves the image as content.
			return !(element.Attr("alt") is "" || noContent) || focusableOrAria;
		}

		return !noContent && Named.Any(n => !RuleSupport.IsBlank(element.Attr(n)));
	}

	private static bool IsSkipLink(SnapshotNode element) =>
		element.IsElementNamed("a") &&
		(element.Attr("href") is { Length: > 1 } href) &&
		href[0] == '#';

	private static SnapshotNode? Body(SnapshotNode document) =>
		RuleSupport.HtmlElement(document) is not { } html
			? null
			: AccessibleNames.First(html.Children, c => c.IsElementNamed("body"));
}
