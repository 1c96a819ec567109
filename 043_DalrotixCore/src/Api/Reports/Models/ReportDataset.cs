/*
 * Defines a report dataset record and a hand-written System.Text.Json converter for it. Read walks
 * the object token by token and hands each known property to a helper that checks the expected
 * array shape, throwing JsonException on structural mismatches. Unknown properties are skipped and
 * absent ones keep their defaults. Rows are read as nested arrays of cloned JsonElement cells and
 * wrapped in a MaterializedRowSource. Write emits every property in a fixed order, turns the
 * rendering flags back into names and leaves the rows to the row source.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Api.Reports.Models;

/// <summary>
/// A tabular dataset backing a presence-gate report array. Self-describing:
/// carries its own shape contract (suggested renderings, rendering directives, projection type)
/// that crosses the MCP tool boundary via the typed model, not via JSON extension data.
/// </summary>
public sealed record ReportDataset
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;
    [JsonPropertyName("description")]
    public string? Description { get; init; }
    [JsonPropertyName("columns")]
    public List<string> Columns { get; init; } = [];
    /// <summary>
    /// Typed as the IRowSource abstraction, so output goes through IRowSource.WriteRows rather than
    /// list serialization.
    /// </summary>
    [JsonPropertyName("rows")]
    public Projections.IRowSource Rows { get; init; } = new Projections.MaterializedRowSource([], int.MaxValue);
    /// <summary>
    /// A flags value that the converter exchanges as a JSON array of member names rather than as a
    /// single number.
    /// </summary>
    [JsonPropertyName("suggestedRenderings")]
    public ReportDatasetRendering SuggestedRenderings { get; init; } = ReportDatasetRendering.None;
    [JsonPropertyName("renderingInstructions")]
    public string RenderingInstructions { get; init; } = string.Empty;
    [JsonPropertyName("projectionType")]
    public string ProjectionType { get; init; } = string.Empty;
}

/// <summary>
/// Read accepts properties in any order and tolerates missing ones, while Write always emits all
/// seven properties, with description as an explicit null when unset.
/// </summary>
public sealed class ReportDatasetJsonConverter : JsonConverter<ReportDataset>
{
    public override ReportDataset Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException($"Expected StartObject reading {nameof(ReportDataset)} but got {reader.TokenType}.");
        }

        // These defaults mirror the record's initializers, so {} reads as an empty name, null
        // description, no columns, None renderings and no rows.
        var name = string.Empty;
        string? description = null;
        var columns = new List<string>();
        var suggestedRenderings = ReportDatasetRendering.None;
        var renderingInstructions = string.Empty;
        var projectionType = string.Empty;
        var rows = new List<List<object?>>();

        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                throw new JsonException($"Expected PropertyName reading {nameof(ReportDataset)} but got {reader.TokenType}.");
            }

            var property = reader.GetString();
            // Moves from the property name onto its value token; each case below consumes that
            // value fully, so the loop's next Read lands on the following property name.
            reader.Read();

            switch (property)
            {
                case "name":
                    // A JSON null becomes the empty string, and a non-string token makes GetString
                    // throw InvalidOperationException.
                    name = reader.GetString() ?? string.Empty;
                    break;
                case "description":
                    // Unlike name, description keeps null distinct from an empty string.
                    description = reader.TokenType == JsonTokenType.Null ? null : reader.GetString();
                    break;
                case "columns":
                    columns = ReadStringArray(ref reader);
                    break;
                case "suggestedRenderings":
                    suggestedRenderings = ReadSuggestedRenderings(ref reader);
                    break;
                case "renderingInstructions":
                    renderingInstructions = reader.GetString() ?? string.Empty;
                    break;
                case "projectionType":
                    projectionType = reader.GetString() ?? string.Empty;
                    break;
                case "rows":
                    rows = ReadRows(ref reader);
                    break;
                default:
                    // Skip passes over the whole value, including nested objects or arrays, so
                    // unrecognized properties do not break the read.
                    reader.Skip();
                    break;
            }
        }

        return new ReportDataset
        {
            Name = name,
            Description = description,
            Columns = columns,
            SuggestedRenderings = suggestedRenderings,
            RenderingInstructions = renderingInstructions,
            ProjectionType = projectionType,
            Rows = new Projections.MaterializedRowSource(rows, int.MaxValue),
        };
    }

    /// <summary>
    /// Folds an array of enum member names into one flags value with bitwise OR. A null element or
    /// a name TryParse rejects is dropped silently, so two recognized names plus one unknown yield
    /// just the two flags. TryParse here is case-sensitive and also accepts numeric strings.
    /// </summary>
    private static ReportDatasetRendering ReadSuggestedRenderings(ref Utf8JsonReader reader)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            throw new JsonException($"Expected StartArray reading suggestedRenderings but got {reader.TokenType}.");
        }

        var flags = ReportDatasetRendering.None;
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            var name = reader.GetString();
            if (name is not null && Enum.TryParse<ReportDatasetRendering>(name, out var r))
            {
                flags |= r;
            }
        }

        return flags;
    }

    /// <summary>
    /// Used only for columns, which is why its error text names that property; null elements become
    /// empty strings, so the column count still matches the input array length.
    /// </summary>
    private static List<string> ReadStringArray(ref Utf8JsonReader reader)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            throw new JsonException($"Expected StartArray reading columns but got {reader.TokenType}.");
        }

        var result = new List<string>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            result.Add(reader.GetString() ?? string.Empty);
        }

        return result;
    }

    /// <summary>
    /// Reads an array of arrays by position. Row lengths are checked neither against the columns
    /// nor against each other, so [[1,2],[3]] yields rows of two and one cells. Any non-array row,
    /// including null, throws.
    /// </summary>
    private static List<List<object?>> ReadRows(ref Utf8JsonReader reader)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            throw new JsonException($"Expected StartArray reading rows but got {reader.TokenType}.");
        }

        var rows = new List<List<object?>>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException($"Expected StartArray reading a row but got {reader.TokenType}.");
            }

            var row = new List<object?>();
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                // Round-trip fidelity: keep cell values as JSON (JsonElement) rather than
                // inventing a CLR type JSON does not distinguish (ulong vs long, decimal vs
                // double). Renderers only write cell values back out, so JsonElement is
                // sufficient and keeps write output identical to the materialized output.
                using var elementDocument = JsonDocument.ParseValue(ref reader);
                // ParseValue consumes the whole cell and leaves the reader on its last token.
                // Clone is needed because the element becomes unusable once the using scope
                // disposes its document.
                row.Add(elementDocument.RootElement.Clone());
            }

            rows.Add(row);
        }

        return rows;
    }

    public override void Write(
        Utf8JsonWriter writer,
        ReportDataset value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("name", value.Name);
        if (value.Description is null)
        {
            // The key is always written, as null when unset, rather than omitted.
            writer.WriteNull("description");
        }
        else
        {
            writer.WriteString("description", value.Description);
        }

        writer.WritePropertyName("columns");
        writer.WriteStartArray();
        foreach (var column in value.Columns)
        {
            writer.WriteStringValue(column);
        }

        writer.WriteEndArray();

        writer.WritePropertyName("suggestedRenderings");
        writer.WriteStartArray();
        // FlagNames turns the flags value back into names, and Read parses each one again with
        // Enum.TryParse.
        foreach (var name in Projections.ReportDatasetRenderingMap.FlagNames(value.SuggestedRenderings))
        {
            writer.WriteStringValue(name);
        }

        writer.WriteEndArray();

        writer.WriteString("renderingInstructions", value.RenderingInstructions);
        writer.WriteString("projectionType", value.ProjectionType);

        // WriteRows has to write exactly one JSON value after this name; otherwise, under the
        // writer's default validation, WriteEndObject throws.
        writer.WritePropertyName("rows");
        // Positional rows; each row's objects are written via the resolved options so the
        // default serializer options (no converter attribute) handle strings and numbers natively.
        value.Rows.WriteRows(writer, options);

        writer.WriteEndObject();
    }
}
