using System.Text;
using Dalrotix.Core.Accessibility.Cdp;

namespace Dalrotix.Core.Accessibility;

/// <summary>
/// One composed-tree node from a DOMSnapshot: its answers go through its own document's
/// columns at its own index.
/// </summary>
internal readonly struct SnapshotNode : IEquatable<SnapshotNode> {
  /// <summary>
  /// The node is only a snapshot reference plus a position, so copies are cheap and compare equal
  /// by position.
  /// </summary>
  internal SnapshotNode(AccessibilitySnapshot snapshot, NodeRef at) {
    _snapshot = snapshot;
    At = at;
  }
  private const int ElementNode = 1;
  private const int TextNode = 3;
  private const int DocumentNode = 9;
  private const int DocumentTypeNode = 10;
  private readonly AccessibilitySnapshot _snapshot;

  internal NodeRef At { get; }
  private DomSnapshotDocument Document => _snapshot.Document(At.Document);

  public int BackendNodeId => Document.BackendNodeId[At.Index];
  public int DocumentIndex => At.Document;
  public int NodeType => Document.NodeType[At.Index];
  public bool IsElement => NodeType == ElementNode;
  public bool IsText => NodeType == TextNode;
  public bool IsDocument => NodeType == DocumentNode;
  public bool IsDocumentType => NodeType == DocumentTypeNode;

  /// <summary>The document's doctype public and system ids, `null` where absent.</summary>
  public (string? PublicId, string? SystemId) DoctypeIds => (
    Document.PublicId < 0 ? null : _snapshot.String(Document.PublicId),
    Document.SystemId < 0 ? null : _snapshot.String(Document.SystemId));

  /// <summary>The node's name as the snapshot records it.</summary>
  public string NodeName => _snapshot.String(Document.NodeName[At.Index]);

  /// <summary>The node's name lowercased.</summary>
  public string TagName => _snapshot.LowerString(Document.NodeName[At.Index]);

  /// <summary>Whether this is an element of the given name, ignoring case.</summary>
  public bool IsElementNamed(string name) => IsElement && string.Equals(NodeName, name, StringComparison.OrdinalIgnoreCase);

  /// <summary>The parent recorded in the snapshot, or for a document without one the frame element that hosts it.</summary>
  public SnapshotNode? Parent {
    get {
      var parent = _snapshot.ParentIndex(At);
      // A parent outside the reachable set is ignored, so the walk falls through to the hosting
      // frame element.
      if (parent >= 0 && _snapshot.IsWalked(At.Document)) {
        return new SnapshotNode(_snapshot, At with {Index = parent});
      }
      // A document root climbs into its frame's element, so ancestor walks can cross frame
      // boundaries; callers that must stay in one document compare document indexes.
      return _snapshot.FrameOwners.TryGetValue(At.Document, out var owner) ? new SnapshotNode(_snapshot, owner) : null;
    }
  }

  /// <summary>The node's children in document order.</summary>
  public IReadOnlyList<SnapshotNode> Children => _snapshot.Children(At);

  /// <summary>A shadow root's mode, `null` when the node is not a shadow root.</summary>
  public string? ShadowRootType => Document.ShadowRootType.TryGetValue(At.Index, out var type) ? _snapshot.String(type) : null;

  /// <summary>Whether the element has a pseudo-element child of the given type.</summary>
  public bool HasPseudoElement(string pseudoType) {
    var layout = Document;
    foreach (var (child, pseudo) in layout.PseudoType) {
      // Pseudo-elements are looked up through the document-wide map by parent index, so this costs
      // one pass over every pseudo-element in the document.
      if (layout.ParentIndex[child] == At.Index && string.Equals(_snapshot.String(pseudo), pseudoType, StringComparison.Ordinal)) {
        return true;
      }
    }
    return false;
  }

  /// <summary>An attribute's value by name, ignoring case; `null` when absent.</summary>
  public string? Attr(string name) {
    var row = Document.Attributes[At.Index];
    // Attributes are stored as flat name/value index pairs; a trailing unpaired index is ignored.
    for (var i = 0; i + 1 < row.Length; i += 2) {
      if (string.Equals(_snapshot.String(row[i]), name, StringComparison.OrdinalIgnoreCase)) {
        return _snapshot.String(row[i + 1]);
      }
    }
    return null;
  }

  /// <summary>The snapshot this node belongs to.</summary>
  internal AccessibilitySnapshot Snapshot => _snapshot;

  /// <summary>How many attributes the element carries.</summary>
  public int AttributeCount => Document.Attributes[At.Index].Length / 2;

  /// <summary>The name of the attribute at `index`, in parse order.</summary>
  public string AttributeName(int index) => _snapshot.String(Document.Attributes[At.Index][2 * index]);

  /// <summary>The element's attribute names in parse order.</summary>
  public IReadOnlyList<string> AttributeNames() {
    var row = Document.Attributes[At.Index];
    var names = new string[row.Length / 2];
    for (var i = 0; i < names.Length; i++) {
      names[i] = _snapshot.String(row[2 * i]);
    }
    return names;
  }

  /// <summary>A node's value, such as a text node's content; `null` when absent.</summary>
  public string? NodeValue {
    get {
      var index = Document.NodeValue[At.Index];
      return index < 0 ? null : _snapshot.String(index);
    }
  }

  /// <summary>A form control's value, `null` when the snapshot recorded none.</summary>
  public string? InputValue => Document.InputValue.TryGetValue(At.Index, out var value) ? _snapshot.String(value) : null;

  /// <summary>The content of every text node below this one within its own document, in document order.</summary>
  public string Text() {
    var text = new StringBuilder();
    AppendText(this, text);
    return text.ToString();
  }

  /// <summary>The node's accessibility tree entry.</summary>
  public AxNode? Ax => _snapshot.Ax(BackendNodeId);

  /// <summary>The node's layout, `null` when it has none.</summary>
  public SnapshotLayout? Layout {
    get {
      var index = _snapshot.LayoutIndex(At);
      return index < 0 ? null : new SnapshotLayout(_snapshot, Document, index);
    }
  }

  /// <summary>
  /// Equality also needs the same snapshot instance, while the hash uses position only, so equal
  /// nodes always hash alike.
  /// </summary>
  public bool Equals(SnapshotNode other) => ReferenceEquals(_snapshot, other._snapshot) && At == other.At;

  public override bool Equals(object? obj) => obj is SnapshotNode other && Equals(other);

  public override int GetHashCode() => At.GetHashCode();

  public override string ToString() => $"{NodeName}#{BackendNodeId}";

  private static void AppendText(SnapshotNode node, StringBuilder text) {
    // An explicit stack avoids deep recursion on very deep trees, and pushing children in reverse
    // keeps document order when popping.
    var pending = new Stack<SnapshotNode>();
    pending.Push(node);
    while (pending.Count > 0) {
      var current = pending.Pop();
      if (current.IsText) {
        text.Append(current.NodeValue);
        continue;
      }
      var children = current.Children;
      for (var i = children.Count - 1; i >= 0; i--) {
        // Children in another document, such as a frame's content, are left out, so frame text
        // never joins the host's text.
        if (children[i].DocumentIndex == node.DocumentIndex) {
          pending.Push(children[i]);
        }
      }
    }
  }
}
