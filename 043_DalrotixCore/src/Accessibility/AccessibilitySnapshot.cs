using Dalrotix.Core.Accessibility.Cdp;

namespace Dalrotix.Core.Accessibility;

internal sealed class AccessibilitySnapshot
{
    //Polled rather than token-aware throughout: long snapshot walks test the token on a fixed
    //stride, and the analyser checks before each rule, so an already-cancelled token fails the
    //operation even over a short or empty walk.
    public const int CancellationCheckInterval = 1024;

    /// <summary>
    /// Wraps a DOM snapshot with its composed tree, joined accessibility nodes and layout
    /// positions; all tables are built once here.
    /// </summary>
    private readonly DomSnapshotPayload _payload;
    private readonly Dictionary<int, AxNode> _ax;
    private readonly Dictionary<int, NodeRef> _byBackendId;
    private readonly int[][] _parents;
    private readonly int[][][] _children;
    private readonly SnapshotNode[][][] _childNodes;
    private readonly int[][] _layoutIndex;
    private string?[]? _lowerStrings;
    private readonly string[] _styleNames;
    private readonly bool[] _walkedDocuments;

    /// <summary>
    /// Marks a node outside the composed tree; distinct from -1, which marks a root with no parent.
    /// </summary>
    private const int NotWalked = -2;

    public AccessibilitySnapshot(DomSnapshotPayload payload, IEnumerable<AxNode> axNodes,
        IReadOnlyList<string> computedStyles, int outOfProcessFrameCount = 0)
    {
        _payload = payload;
        _styleNames = computedStyles.ToArray();
        OutOfProcessFrameCount = outOfProcessFrameCount;

        _ax = [];
        foreach (var ax in axNodes)
        {
            // Accessibility nodes without a backend DOM id cannot be joined and are dropped; a
            // repeated id keeps the last node.
            if (ax.BackendDomNodeId > 0)
            {
                _ax[ax.BackendDomNodeId] = ax;
            }
        }

        var documents = payload.Documents;
        _byBackendId = [];
        _parents = new int[documents.Length][];
        _children = new int[documents.Length][][];
        _layoutIndex = new int[documents.Length][];
        _childNodes = new SnapshotNode[documents.Length][][];
        var frameOwners = new Dictionary<int, NodeRef>();
        // Document-level exclusion has already rewritten every node of an unwalked document to
        // NotWalked.
        var (walkedParents, reachable, sameOriginWalked) = WalkedParents(payload);
        _walkedDocuments = reachable;

        for (var d = 0; d < documents.Length; d++)
        {
            var document = documents[d];
            var count = document.ParentIndex.Length;
            var walkParent = walkedParents[d];

            //Index and counts. Walked nodes only: every composed-tree path below resolves through
            //_byBackendId, so unwalked nodes stay unresolvable no matter what child lists claim.
            var counts = new int[count];
            for (var i = 0; i < count; i++)
            {
                if (walkParent[i] == NotWalked)
                {
                    continue;
                }

                // A backend id seen in several documents resolves to the last walked one.
                _byBackendId[document.BackendNodeId[i]] = new NodeRef(d, i);
                if (walkParent[i] >= 0)
                {
                    counts[walkParent[i]]++;
                }
            }

            //Counting sort by the composed parent: gather is a linear pass, so a document cannot
            //turn a crafted parent array quadratic. Id-ascending order within a parent.
            var childIndexes = new int[count][];
            for (var i = 0; i < count; i++)
            {
                // Second pass of the counting sort: counts are reset so they can act as write
                // cursors per parent.
                childIndexes[i] = counts[i] == 0 ? [] : new int[counts[i]];
                counts[i] = 0;
            }

            for (var i = 0; i < count; i++)
            {
                if (walkParent[i] >= 0)
                {
                    childIndexes[walkParent[i]][counts[walkParent[i]]++] = i;
                }
            }

            //Where a child order is given, the walked children follow it; entries that are not
            //walked children of the parent are dropped.
            foreach (var (parent, order) in document.ChildOrder)
            {
                // Skips orders for unwalked parents; their child lists stay empty since no walked
                // node counts toward them.
                if (walkParent[parent] == NotWalked)
                {
                    continue;
                }

                var dom = childIndexes[parent].ToHashSet();
                childIndexes[parent] = order.Where(dom.Contains).ToArray();
            }

            _parents[d] = walkParent;
            _children[d] = childIndexes;

            //Node index -> its position in the layout tree, or -1; the first layout entry wins if
            //Chrome repeats a node.
            var layout = new int[count];
            Array.Fill(layout, -1);
            for (var i = 0; i < document.LayoutNodeIndex.Length; i++)
            {
                var index = document.LayoutNodeIndex[i];
                if (index >= 0 && index < count && layout[index] < 0)
                {
                    layout[index] = i;
                }
            }

            _layoutIndex[d] = layout;

            // Records the owner of each same-origin content document, provided the owner element
            // itself was walked.
            foreach (var (owner, content) in document.ContentDocumentIndex)
            {
                if (walkParent[owner] != NotWalked && content < documents.Length && sameOriginWalked[content])
                {
                    frameOwners[content] = new NodeRef(d, owner);
                }
            }
        }

        FrameOwners = frameOwners;
    }

    //Walked hosts of closed shadow roots, each once, with their backend node ids.
    public static IReadOnlyList<(NodeRef Walked, int BackendNodeId)> ClosedHosts(DomSnapshotPayload payload)
    {
        // Walks each host once even when it holds several closed roots; for example, two closed
        // roots under host 5 yield one entry.
        var walkedParents = WalkedParents(payload).Walked;
        var hosts = new List<(NodeRef, int)>();
        for (var d = 0; d < payload.Documents.Length; d++)
        {
            var document = payload.Documents[d];
            var seen = new HashSet<int>();
            foreach (var (root, type) in document.ShadowRootType)
            {
                var host = document.ParentIndex[root];
                if (host >= 0 && String(payload, type) == "closed" && walkedParents[d][host] != NotWalked && seen.Add(host))
                {
                    hosts.Add((new NodeRef(d, host), document.BackendNodeId[host]));
                }
            }
        }

        return hosts;
    }

    //document 0 is the main frame on the page-session document call; always index 0.
    public SnapshotNode Root => new(this, new NodeRef(0, 0));

    public int DocumentCount => _payload.Documents.Length;

    //Out-of-process frames the main capture could not inline.
    public int OutOfProcessFrameCount { get; }

    /// <summary>
    /// Counts accessibility nodes whose backend id is also a walked DOM node.
    /// </summary>
    public int JoinedAxNodeCount => _ax.Keys.Count(_byBackendId.ContainsKey);

    //Content-document index -> the frame-owner element node that hosts it.
    internal IReadOnlyDictionary<int, NodeRef> FrameOwners { get; }

    public SnapshotNode? Find(int backendNodeId)
        => _byBackendId.TryGetValue(backendNodeId, out var at) ? new SnapshotNode(this, at) : null;

    public IEnumerable<SnapshotNode> Descendants() => Descendants(CancellationToken.None);

    public IEnumerable<SnapshotNode> Descendants(CancellationToken cancellationToken)
    {
        var stack = new Stack<SnapshotNode>();
        stack.Push(Root);
        var visited = 0;

        // Children are pushed in reverse so they pop in document order, giving a preorder walk.
        while (stack.Count > 0)
        {
            // Checks on the first pass, so an already-cancelled token throws before any node is
            // yielded.
            if (visited++ % CancellationCheckInterval == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            var node = stack.Pop();
            yield return node;

            var children = node.Children;
            for (var i = children.Count - 1; i >= 0; i--)
            {
                stack.Push(children[i]);
            }
        }
    }

    //Internal read accessors: SnapshotNode reaches the CDP tables through these, keeping the
    //parallel arrays and their invariants inside this class.
    internal DomSnapshotDocument Document(int document) => _payload.Documents[document];

    internal bool IsWalked(int document) =>
        document >= 0 && document < _walkedDocuments.Length && _walkedDocuments[document];

    internal string String(int index) => String(_payload, index);

    /// <summary>
    /// Out-of-range string indexes, including the -1 CDP uses for absent values, read as an empty
    /// string.
    /// </summary>
    private static string String(DomSnapshotPayload payload, int index) =>
        index >= 0 && index < payload.Strings.Length ? payload.Strings[index] : string.Empty;

    internal string LowerString(int index)
    {
        //Case conversion per read is the scoring hot path; memoised per snapshot. A race computes
        //the same value twice - the string table is immutable, so no locking is needed.
        if (index < 0 || index >= _payload.Strings.Length)
        {
            return string.Empty;
        }

        var cache = _lowerStrings ?? (_lowerStrings = new string[_payload.Strings.Length]);
        return cache[index] ??= _payload.Strings[index].ToLowerInvariant();
    }

    internal int[] ChildIndexes(NodeRef at) => _children[at.Document][at.Index];

    internal SnapshotNode[] Children(NodeRef at)
    {
        //Composed child arrays never change, so the wrapper arrays are memoised: the per-document
        //array on a document's first query and each per-node array on that node's first query.
        ref var perDocument = ref _childNodes[at.Document];
        // A frame owner with a walked content document has that document's root added after its
        // own children.
        var perIndex = perDocument ??= new SnapshotNode[_children[at.Document].Length][];
        var cached = perIndex[at.Index];
        if (cached is not null)
        {
            return cached;
        }

        var argIndexes = _children[at.Document][at.Index];
        var argDocument = _payload.Documents[at.Document];

        //A frame owner whose content document is walked gets that document's root as its last child.
        var argHasContentDependent =
            argDocument.ContentDocumentIndex.TryGetValue(at.Index, out var argContentDocumentIndex) &&
            IsWalked(argContentDocumentIndex);

        // Empty results are cached too, so leaf nodes do not repeat the content-document lookup.
        if (argIndexes.Length == 0 && !argHasContentDependent)
        {
            return perIndex[at.Index] = [];
        }

        var nodes = new SnapshotNode[argIndexes.Length + (argHasContentDependent ? 1 : 0)];
        for (var i = 0; i < argIndexes.Length; i++)
        {
            nodes[i] = new SnapshotNode(this, at with { Index = argIndexes[i] });
        }

        if (argHasContentDependent)
        {
            nodes[^1] = new SnapshotNode(this, new NodeRef(argContentDocumentIndex, 0));
        }

        return perIndex[at.Index] = nodes;
    }

    internal int ParentIndex(NodeRef at) => _parents[at.Document][at.Index];

    //Position in the layout tree, or -1.
    internal int LayoutIndex(NodeRef at) => _layoutIndex[at.Document][at.Index];

    internal AxNode? Ax(int backendNodeId) => _ax.GetValueOrDefault(backendNodeId);

    /// <summary>
    /// Returns -1 when the property was not among the captured computed styles.
    /// </summary>
    internal int StyleIndex(string property) => Array.IndexOf(_styleNames, property);

    //Documents reached from document 0 through walked frame owners.
    private static bool[] ReachableDocuments(DomSnapshotDocument[] documents, int[][] walkedParents)
    {
        // An empty payload leaves every document unreachable and the walk does nothing.
        var reachable = new bool[documents.Length];
        var stack = new Stack<int>();
        if (documents.Length > 0)
        {
            reachable[0] = true;
            stack.Push(0);
        }

        while (stack.Count > 0)
        {
            var document = stack.Pop();
            foreach (var (owner, content) in documents[document].ContentDocumentIndex)
            {
                if (walkedParents[document][owner] != NotWalked && content < documents.Length && !reachable[content])
                {
                    // The reachable check stops cycles in frame ownership from looping.
                    reachable[content] = true;
                    stack.Push(content);
                }
            }
        }

        return reachable;
    }

    //Composed parent of each node in a document, or NotWalked for pseudo-elements, closed shadow
    //roots and anything beneath an unwalked parent.
    private static int[] WalkedParents(DomSnapshotPayload payload, DomSnapshotDocument document)
    {
        var count = document.ParentIndex.Length;
        var parents = new int[count];
        for (var i = 0; i < count; i++)
        {
            // Relies on CDP listing a parent before its children, so parents[pi] is already final
            // when read here.
            if (IsClosed(payload, document, i) || document.PseudoType.ContainsKey(i))
            {
                parents[i] = NotWalked;
                continue;
            }

            var pi = document.ParentIndex[i];
            // A root keeps its negative parent; a node under a walked parent keeps that parent.
            if (pi < 0 || parents[pi] != NotWalked)
            {
                parents[i] = pi;
                continue;
            }

            //A child of a closed SLOT root is re-parented onto the nearest ancestor that is not a
            //closed root, provided that ancestor was walked.
            if (IsClosed(payload, document, pi) && string.Equals(String(payload, document.NodeName[pi]), "SLOT", StringComparison.Ordinal))
            {
                var top = pi;
                // Climbs past consecutive closed roots; reaching the document top leaves the child
                // unwalked.
                while (top >= 0 && IsClosed(payload, document, top))
                {
                    top = document.ParentIndex[top];
                }

                parents[i] = top >= 0 && parents[top] != NotWalked
                    ? top
                    : NotWalked;
                continue;
            }

            parents[i] = NotWalked;
        }

        return parents;
    }

    //A document is walked when it is reachable from document 0 and passes the same-origin check;
    //every node of an unwalked document is NotWalked.
    private static (int[][] Walked, bool[] Reachable, bool[] SameOriginWalked) WalkedParents(DomSnapshotPayload payload)
    {
        var documents = payload.Documents;
        var walkedParents = new int[documents.Length][];
        for (var d = 0; d < documents.Length; d++)
        {
            walkedParents[d] = WalkedParents(payload, documents[d]);
        }

        var reachable = ReachableDocuments(documents, walkedParents);
        // Reachable but cross-origin documents are dropped here; same-origin status is returned
        // separately for frame owner lookup.
        var sameOriginWalked = SameOriginFrames.Checked(payload);
        var walked = new bool[documents.Length];
        for (var d = 0; d < documents.Length; d++)
        {
            walked[d] = reachable[d] && sameOriginWalked[d];
            if (!walked[d])
            {
                Array.Fill(walkedParents[d], NotWalked);
            }
        }

        return (walkedParents, walked, sameOriginWalked);
    }

    private static bool IsClosed(DomSnapshotPayload payload, DomSnapshotDocument document, int index) =>
        document.ShadowRootType.TryGetValue(index, out var type) && String(payload, type) == "closed";
}
