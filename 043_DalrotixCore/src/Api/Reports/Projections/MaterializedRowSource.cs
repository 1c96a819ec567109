using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Dalrotix.Core.Api.Reports.Projections;

/// <summary>
/// In-memory <see cref="IRowSource"/>. Used by single-series and pie projections
/// where the underlying provider already returns an aggregated, small result set
/// and there is no benefit to streaming.
/// </summary>
public sealed class MaterializedRowSource : IRowSource
{
    private readonly List<List<object?>> _rows;
    private readonly int _maxRows;

    public MaterializedRowSource(List<List<object?>> rows, int maxRows = int.MaxValue)
    {
        _rows = rows ?? throw new ArgumentNullException(nameof(rows));
        if (maxRows < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxRows));
        }

        _maxRows = maxRows;
    }

    /// <summary>
    /// Taken from the first row only; rows are not checked to share a width.
    /// </summary>
    public int ColumnCount => _rows.Count > 0 ? _rows[0].Count : 0;

    /// <summary>
    /// With 5 rows and maxRows 3 this reports 3, matching what WriteRows emits.
    /// </summary>
    public int RowCount => Math.Min(_rows.Count, _maxRows);

    public void WriteRows(Utf8JsonWriter writer, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        var written = 0;
        foreach (var row in _rows)
        {
            if (written >= _maxRows)
            {
                break;
            }

            writer.WriteStartArray();
            foreach (var cell in row)
            {
                // Each cell is serialized with the caller's options, so naming and number handling
                // follow them.
                JsonSerializer.Serialize(writer, cell, options);
            }

            writer.WriteEndArray();
            written++;
        }

        writer.WriteEndArray();
    }

    public IReadOnlyList<IReadOnlyList<object?>> Materialize()
    {
        // Honour the row cap in the materialised path too — output services that
        // own all rows can call this to get a strongly-typed list.
        if (_rows.Count <= _maxRows)
        {
            return _rows;
        }

        var capped = new List<IReadOnlyList<object?>>(_maxRows);
        for (var i = 0; i < _maxRows; i++)
        {
            capped.Add(_rows[i]);
        }

        return capped;
    }
}
