using System.Text;
using Dalrotix.Core.Accessibility.Cdp;

namespace Dalrotix.Core.Accessibility;

/// <summary>
/// A CSS selector for a snapshot node: a path of tag steps from the document root, cut
/// short at the nearest ancestor with an id unique in its document, with one selector per
/// frame from the outermost document in.
/// </summary>
internal sealed class SnapshotSelector {
  private readonly AccessibilitySnapshot _snapshot;
  private readonly Dictionary<int, Dictionary<string, int>> _idCounts = new();

  public SnapshotSelector(AccessibilitySnapshot snapshot)
    => _snapshot = snapshot;

  /// <summary>The target: one selector per document, from the outermost frame element in to the node itself.</summary>
  public List<string> Target(SnapshotNode node) {
    var frames = new List<string>();
    SnapshotNode? at = node;
    while (at is {} current) {
      // Inserting at the front leaves the outermost document's selector first and the node's own
      // last.
      frames.Insert(0, Within(current));
      at = FrameElement(current.DocumentIndex);
    }
    return frames;
  }

  /// <summary>The element in this document's parent that hosts it.</summary>
  private SnapshotNode? FrameElement(int document)
    => document > 0 && _snapshot.FrameOwners.TryGetValue(document, out var owner) ? new SnapshotNode(_snapshot, owner) : null;

  private string Within(SnapshotNode node) {
    var part = new List<string>();
    // The walk stops at the first non-element or at a document boundary, so each selector stays
    // within one document.
    for (SnapshotNode? at = node; at is {IsElement: true} current && current.DocumentIndex == node.DocumentIndex; at = current.Parent) {
      if (current.Attr("id") is {Length: > 0} id && IdCount(current.DocumentIndex, id) == 1) {
        // A unique id is a complete selector on its own.
        part.Insert(0, IdSelector(id));
        break;
      }
      part.Insert(0, Step(current));
    }
    return part.Count > 0 ? string.Join(" > ", part)
      // Nothing was reachable, so this at least names the node's tag.
      : node.TagName;
  }

  /// <summary>An element's tag, with its position among same-named siblings when it has any - otherwise the bare tag.</summary>
  private static string Step(SnapshotNode element)
    => element.Parent is not {} parent
      ? element.TagName
      : parent.Children.Where(c => c.IsElement && c.DocumentIndex == element.DocumentIndex && string.Equals(c.NodeName, element.NodeName, StringComparison.Ordinal)).ToList() is {} siblings && siblings.Count > 1
        ? $"{element.TagName}:nth-of-type({siblings.IndexOf(element) + 1})"
        : element.TagName;

  /// <summary>How many elements in a document carry the id, counted once per document and cached.</summary>
  private int IdCount(int document, string id) {
    if (!_idCounts.TryGetValue(document, out var counts)) {
      counts = new Dictionary<string, int>(StringComparer.Ordinal);
      // All descendants of the snapshot are walked once per document, then counts are reused for
      // every later lookup in that document.
      foreach (var node in _snapshot.Descendants()) {
        if (node.DocumentIndex == document && node.IsElement && node.Attr("id") is {Length: > 0} label) {
          counts[label] = counts.GetValueOrDefault(label) + 1;
        }
      }
      _idCounts[document] = counts;
    }
    return counts.GetValueOrDefault(id);
  }

  private static string IdSelector(string id)
    => IsPlainIdentifier(id) ? "#" + id : new StringBuilder("[id=\"").Append(id.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\"]").ToString();

  /// <summary>Whether the id is a plain CSS identifier: an optional hyphen, then an ASCII letter or underscore, then ASCII letters, digits, underscores and hyphens.</summary>
  private static bool IsPlainIdentifier(string id) {
    var first = id.StartsWith('-') ? 1 : 0;
    // A lone hyphen, or a hyphen followed by a digit, fails here and goes to the attribute form.
    return id.Length > first
      && (char.IsAsciiLetter(id[first]) || id[first] == '_')
      && id.AsSpan(first).IndexOfAnyExcept("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_-") < 0;
  }
}
