using Dalrotix.Core.Accessibility.Cdp;

namespace Dalrotix.Core.Accessibility;

/// <summary>
/// One element's layout, from the DOM snapshot: where it is, how it is painted, and the
/// computed styles that were captured.
/// </summary>
internal readonly struct SnapshotLayout {
  private readonly AccessibilitySnapshot _snapshot;
  private readonly DomSnapshotDocument _document;
  private readonly int _index;

  /// <summary>
  /// Only holds references and the index; every property reads the document's layout columns at
  /// that index.
  /// </summary>
  internal SnapshotLayout(AccessibilitySnapshot snapshot, DomSnapshotDocument document, int index) {
    _snapshot = snapshot;
    _document = document;
    _index = index;
  }

  /// <summary>The element's bounding box.</summary>
  public ReadOnlySpan<double> Bounds => _document.LayoutBounds[_index];

  /// <summary>Position in paint order, `null` when the snapshot recorded none.</summary>
  public int? PaintOrder => _index < _document.LayoutPaintOrder.Length ? _document.LayoutPaintOrder[_index] : null;

  /// <summary>The element's scroll rect.</summary>
  public ReadOnlySpan<double> ScrollRect => _document.LayoutScrollRects[_index];

  /// <summary>The element's client rect.</summary>
  public ReadOnlySpan<double> ClientRect => _document.LayoutClientRects[_index];

  /// <summary>The blended background colour, `null` when the snapshot recorded none.</summary>
  public string? BlendedBackground => _index < _document.LayoutBlendedBackground.Length && _document.LayoutBlendedBackground[_index] >= 0
    ? _snapshot.String(_document.LayoutBlendedBackground[_index])
    : null;

  /// <summary>The text opacity, `null` when the snapshot recorded none.</summary>
  public double? TextOpacity => _index < _document.LayoutTextOpacity.Length ? _document.LayoutTextOpacity[_index] : null;

  /// <summary>The computed value of a property the scan captured, by its name; `null` when it was not captured.</summary>
  public string? Style(string property) {
    // A negative index means the scan never captured this property for any element.
    var i = _snapshot.StyleIndex(property);
    if (i < 0) {
      return null;
    }
    var row = _document.LayoutStyles[_index];
    // A style row shorter than the captured list means the value was not recorded for this
    // element.
    return i < row.Length ? _snapshot.String(row[i]) : null;
  }
}
