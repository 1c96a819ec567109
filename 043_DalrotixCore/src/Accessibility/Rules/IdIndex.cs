using System.Runtime.CompilerServices;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// The elements that carry each <c>id</c>, per document, built in a single pass and kept per
/// snapshot. Every rule that resolves an id referenced by an attribute (<c>aria-labelledby</c>
/// and friends, <c>headers</c>, <c>for</c>) shares it rather than walking the tree for each id.
/// </summary>
internal sealed class IdIndex
{
	public static IdIndex Of(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
	{
		// A snapshot indexed before returns its existing index, so every rule on the page shares
		// one pass.
		if (BySnapshot.TryGetValue(snapshot, out var built))
		{
			return built;
		}

		// Keys pair the document index with the id, so the same id in a frame and in its parent
		// page never collides.
		var first = new Dictionary<(int DocumentIndex, string Id), SnapshotNode>();
		var repeated = new Dictionary<(int DocumentIndex, string Id), List<SnapshotNode>>();

		foreach (var element in snapshot.Descendants(cancellationToken))
		{
			if (!element.IsElement)
			{
				continue;
			}

			var id = element.Attr("id");
			if (id is null)
			{
				continue;
			}

			var key = (element.DocumentIndex, id);
			// TryAdd keeps the earliest element in document order; a later duplicate never
			// replaces it.
			if (first.TryAdd(key, element))
			{
				continue;
			}

			// Only a duplicate id is looked up by id again, and it is rare enough that the map
			// stays tiny on a large page.
			if (!repeated.TryGetValue(key, out var elements))
			{
				// The first holder is copied into the list so that All returns every carrier in
				// document order, e.g. three elements with id "x" give a list of three.
				repeated[key] = elements = [first[key]];
			}
			elements.Add(element);
		}

		// GetValue keeps whichever index was stored first if two callers build at once, so all
		// callers see the same instance.
		return BySnapshot.GetValue(snapshot, _ => new IdIndex(first, repeated));
	}

	private static readonly ConditionalWeakTable<AccessibilitySnapshot, IdIndex> BySnapshot = [];

	private readonly Dictionary<(int DocumentIndex, string Id), SnapshotNode> _first;
	private readonly Dictionary<(int DocumentIndex, string Id), List<SnapshotNode>> _repeated;

	private IdIndex(
		Dictionary<(int DocumentIndex, string Id), SnapshotNode> first,
		Dictionary<(int DocumentIndex, string Id), List<SnapshotNode>> repeated)
	{
		_first = first;
		_repeated = repeated;
	}

	/// <summary>
	/// The first element carrying <paramref name="id"/> — the document's first match, which is
	/// what a pointer to an id is taken as when the id repeats.
	/// </summary>
	public SnapshotNode? First(SnapshotNode from, string id) =>
		_first.TryGetValue((from.DocumentIndex, id), out var element) ? element : null;

	/// <summary>
	/// Every element carrying <paramref name="id"/> — which is more than one for an illegal
	/// document, and the accessible name takes each of them.
	/// </summary>
	public IEnumerable<SnapshotNode> All(SnapshotNode from, string id) =>
		_repeated.TryGetValue((from.DocumentIndex, id), out var elements)
			? elements
			: _first.TryGetValue((from.DocumentIndex, id), out var first) ? [first] : [];

	/// <summary>
	/// The elements carrying <paramref name="id"/> that share <paramref name="from"/>'s tree
	/// scope: a pointer into another scope is not followed.
	/// </summary>
	public IEnumerable<SnapshotNode> InTree(SnapshotNode from, string id)
	{
		// The scope is computed once for the caller and compared per candidate; a repeated id may
		// yield none, some or all of its carriers.
		var scope = RuleSupport.TreeScope(from);
		return _repeated.TryGetValue((from.DocumentIndex, id), out var elements)
			? elements.Where(n => RuleSupport.TreeScope(n) == scope)
			: _first.TryGetValue((from.DocumentIndex, id), out var first) &&
			  RuleSupport.TreeScope(first) == scope
				? [first]
				: [];
	}
}
