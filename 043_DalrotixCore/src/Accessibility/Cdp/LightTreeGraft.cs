/*
 * Merges light-DOM subtrees from DOM.describeNode replies into a parsed DOM snapshot and returns a
 * new payload. Apply copies the shared string table, opens one Editor per affected document,
 * places each host's described children under that host and records their order in ChildOrder.
 * Only the edited documents are then rebuilt. Names, values and attributes of new nodes are
 * interned into the copied table, so the rebuilt documents' integer columns point into the
 * returned Strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Core.Accessibility.Cdp;

/// <summary>
/// One node of a describeNode reply as filled by CdpPayloadReader, with its nested children in
/// Children and empty defaults for absent fields.
/// </summary>
internal sealed class DescribedNode
{
    public string NodeName { get; set; } = string.Empty;

    public string[] Attributes { get; set; } = [];

    public DescribedNode[] Children { get; set; } = [];

    public int BackendNodeId { get; set; }

    public int NodeType { get; set; }

    public int ChildNodeCount { get; set; }

    public string? NodeValue { get; set; }
}

internal static class LightTreeGraft
{
    /// <summary>
    /// A host's described root is not placed itself: only its children are, with host.Index as
    /// their parent, and host.Document picks which document is edited. A host listed twice has its
    /// ChildOrder entry replaced by the later list.
    /// </summary>
    public static DomSnapshotPayload Apply(DomSnapshotPayload payload, IEnumerable<(NodeRef Host, DescribedNode Subtree)> hosts)
    {
        var strings = new List<string>(payload.Strings);
        var stringIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < strings.Count; i++)
        {
            // TryAdd keeps the first index of a duplicated string, so Intern reuses the earliest
            // entry.
            stringIndex.TryAdd(strings[i], i);
        }

        var documents = (DomSnapshotDocument[])payload.Documents.Clone();
        // Editors are keyed by document index, so several hosts in one document build up a single
        // rebuilt document.
        var byDocument = new Dictionary<int, Editor>();

        // Returns the existing index for known text, or else appends the text and returns its new
        // index. Example: with 40 strings, the first new name gets 40 and the next 41.
        int Intern(string value)
        {
            if (!stringIndex.TryGetValue(value, out var index))
            {
                index = strings.Count;
                strings.Add(value);
                stringIndex[value] = index;
            }

            return index;
        }

        foreach (var (host, subtree) in hosts)
        {
            if (!byDocument.TryGetValue(host.Document, out var editor))
            {
                editor = new Editor(documents[host.Document]);
                byDocument[host.Document] = editor;
            }

            var children = new List<int>(subtree.Children.Length);
            foreach (var child in subtree.Children)
            {
                children.Add(editor.Place(child, host.Index, Intern));
            }

            editor.ChildOrder[host.Index] = children.ToArray();
        }

        // Documents are rebuilt only after the loop, because an editor can still receive hosts
        // until every host has been seen.
        foreach (var (documentIndex, editor) in byDocument)
        {
            documents[documentIndex] = editor.Build();
        }

        // The clone shares every document with the original except the ones
        // that grew.
        return new DomSnapshotPayload { Documents = documents, Strings = strings.ToArray() };
    }

    /// <summary>
    /// Splices described nodes into one document, reusing the records a
    /// light-DOM host already has: CDP describes a host's light tree again,
    /// under the same backend ids the snapshot named it by.
    /// </summary>
    private sealed class Editor
    {
        private readonly DomSnapshotDocument _source;
        private readonly List<int> _parent;
        private readonly List<int> _nodeType;
        private readonly List<int> _nodeName;
        private readonly List<int> _nodeValue;
        private readonly List<int> _backendNodeId;
        private readonly List<int[]> _attributes;
        /// <summary>
        /// Maps backend id to node index. If the source repeats an id, the last index wins.
        /// </summary>
        private readonly Dictionary<int, int> _byBackendId = [];

        /// <summary>
        /// Copies each node column into a list, so appends leave the source document untouched.
        /// </summary>
        public Editor(DomSnapshotDocument source)
        {
            _source = source;
            _parent = [.. source.ParentIndex];
            _nodeType = [.. source.NodeType];
            _nodeName = [.. source.NodeName];
            _nodeValue = [.. source.NodeValue];
            _backendNodeId = [.. source.BackendNodeId];

            _attributes = new List<int[]>(_parent.Count);
            for (var i = 0; i < source.Attributes.Count; i++)
            {
                _attributes.Add(source.Attributes[i].ToArray());
            }

            // Pads attribute rows to one per node even when the source had fewer rows, for example
            // a default Attributes whose Count is 0.
            while (_attributes.Count < _parent.Count)
            {
                _attributes.Add([]);
            }

            for (var i = 0; i < _backendNodeId.Count; i++)
            {
                _byBackendId[_backendNodeId[i]] = i;
            }

            // A copy, so setting a host's order leaves the source document's map unchanged.
            ChildOrder = new Dictionary<int, int[]>(source.ChildOrder);
        }

        /// <summary>
        /// The grafted child order of each host whose light tree was described.
        /// </summary>
        public Dictionary<int, int[]> ChildOrder { get; }

        /// <summary>
        /// Returns the node's index in this document. A known backend id is only re-parented and
        /// its described children are not visited; a new node is appended, then its children are
        /// placed depth-first under it. Only Apply's top-level calls record an order in ChildOrder.
        /// </summary>
        public int Place(DescribedNode node, int parent, Func<string, int> intern)
        {
            // CDP's describeNode and the snapshot name the same node by the
            // same backend id, so a light-DOM element already has its record:
            // re-grafting must reuse it rather than add a synthetic one, or
            // every traversal would reach the element twice.
            if (_byBackendId.TryGetValue(node.BackendNodeId, out var existing))
            {
                _parent[existing] = parent;
                return existing;
            }

            // Example: in a 10-node document, a new element takes index 10 and its first new child
            // takes 11 with parent 10.
            var index = _parent.Count;
            _byBackendId[node.BackendNodeId] = index;

            _parent.Add(parent);
            _nodeType.Add(node.NodeType);
            _nodeName.Add(intern(node.NodeName));
            // Node values are interned only for DOM node types 3 and 8, text and comment. All
            // other nodes store -1.
            _nodeValue.Add(node.NodeType is 3 or 8 && node.NodeValue is not null ? intern(node.NodeValue) : -1);
            _backendNodeId.Add(node.BackendNodeId);
            _attributes.Add([.. node.Attributes.Select(intern)]);

            foreach (var child in node.Children)
            {
                Place(child, index, intern);
            }

            return index;
        }

        /// <summary>
        /// Node columns come from the edited lists. Layout columns, rare-value maps and header
        /// fields carry over from the source, so appended nodes have no layout rows.
        /// </summary>
        public DomSnapshotDocument Build()
        {
            return new DomSnapshotDocument
            {
                DocumentUrl = _source.DocumentUrl,
                FrameId = _source.FrameId,
                PublicId = _source.PublicId,
                SystemId = _source.SystemId,

                ParentIndex = _parent.ToArray(),
                NodeType = _nodeType.ToArray(),
                NodeName = _nodeName.ToArray(),
                NodeValue = _nodeValue.ToArray(),
                BackendNodeId = _backendNodeId.ToArray(),
                Attributes = PackedRows<int>.From(_attributes),
                ContentDocumentIndex = _source.ContentDocumentIndex,
                ShadowRootType = _source.ShadowRootType,
                PseudoType = _source.PseudoType,

                LayoutNodeIndex = _source.LayoutNodeIndex,
                LayoutStyles = _source.LayoutStyles,
                LayoutBounds = _source.LayoutBounds,
                LayoutPaintOrder = _source.LayoutPaintOrder,
                LayoutScrollRects = _source.LayoutScrollRects,
                LayoutClientRects = _source.LayoutClientRects,
                LayoutBlendedBackground = _source.LayoutBlendedBackground,
                LayoutTextOpacity = _source.LayoutTextOpacity,
                InputValue = _source.InputValue,

                ChildOrder = ChildOrder,
            };
        }
    }
}
