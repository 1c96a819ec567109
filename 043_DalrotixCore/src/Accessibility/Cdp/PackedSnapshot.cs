/*
 * Defines the columnar form of a DOM snapshot: per-node integer arrays, sparse maps keyed by node
 * index, and PackedRows for variable-length rows such as attributes and rectangles, grouped under
 * a payload that has one shared string table.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Core.Accessibility.Cdp;

/// <summary>
/// Stores rows end to end in one array. Row r spans offsets[r] up to offsets[r + 1], so the offsets
/// array is one longer than the row count.
/// </summary>
internal readonly struct PackedRows<T>
{
    private readonly T[] _values;
    private readonly int[] _offsets;

    public PackedRows(T[] values, int[] offsets)
    {
        _values = values;
        _offsets = offsets;
    }

    /// <summary>
    /// A default instance has null offsets and counts as zero rows.
    /// </summary>
    public int Count => _offsets is null ? 0 : _offsets.Length - 1;

    public ReadOnlySpan<T> this[int row]
    {
        get
        {
            // Out-of-range rows, including any row of a default instance, read as an empty span
            // instead of throwing.
            if (row < 0 || row >= Count)
            {
                return ReadOnlySpan<T>.Empty;
            }

            return _values.AsSpan(_offsets[row], _offsets[row + 1] - _offsets[row]);
        }
    }

    /// <summary>
    /// Offsets are running sums of row lengths. Example: rows of length 2, 0 and 1 give offsets [0,
    /// 2, 2, 3] and three values.
    /// </summary>
    public static PackedRows<T> From(IReadOnlyList<T[]> rows)
    {
        var offsets = new int[rows.Count + 1];
        for (var i = 0; i < rows.Count; i++)
        {
            offsets[i + 1] = offsets[i] + rows[i].Length;
        }

        var values = new T[offsets[^1]];
        for (var i = 0; i < rows.Count; i++)
        {
            rows[i].CopyTo(values, offsets[i]);
        }

        return new PackedRows<T>(values, offsets);
    }
}

/// <summary>
/// Array columns are indexed by node. NodeName and similar entries index the payload's Strings, and
/// the four header fields stay -1 when the reply omits them.
/// </summary>
internal sealed class DomSnapshotDocument
{
    public int[] ParentIndex { get; set; } = [];

    public int[] NodeType { get; set; } = [];

    public int[] NodeName { get; set; } = [];

    public int[] NodeValue { get; set; } = [];

    public int[] BackendNodeId { get; set; } = [];

    public PackedRows<int> Attributes { get; set; }

    /// <summary>
    /// Sparse columns hold only the nodes that have a value.
    /// </summary>
    public Dictionary<int, int> ContentDocumentIndex { get; set; } = new();

    public Dictionary<int, int> ShadowRootType { get; set; } = new();

    public Dictionary<int, int> PseudoType { get; set; } = new();

    public int[] LayoutNodeIndex { get; set; } = [];

    public PackedRows<int> LayoutStyles { get; set; }

    public PackedRows<double> LayoutBounds { get; set; }

    public int[] LayoutPaintOrder { get; set; } = [];

    public PackedRows<double> LayoutScrollRects { get; set; }

    public PackedRows<double> LayoutClientRects { get; set; }

    public int[] LayoutBlendedBackground { get; set; } = [];

    public double[] LayoutTextOpacity { get; set; } = [];

    public Dictionary<int, int> InputValue { get; set; } = new();

    /// <summary>
    /// Keyed by host node index and filled by LightTreeGraft.
    /// </summary>
    public Dictionary<int, int[]> ChildOrder { get; set; } = new();

    public int DocumentUrl { get; set; } = -1;

    public int FrameId { get; set; } = -1;

    public int PublicId { get; set; } = -1;

    public int SystemId { get; set; } = -1;
}

internal sealed class DomSnapshotPayload
{
    public required DomSnapshotDocument[] Documents { get; init; }

    public required string[] Strings { get; init; }
}
