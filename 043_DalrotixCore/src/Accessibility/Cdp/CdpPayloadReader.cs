/*
 * Parses CDP replies for DOM snapshots, accessibility trees and described nodes with one
 * forward-only Utf8JsonReader, filling columnar records directly. Every object is walked by the
 * FirstProperty/NextProperty loop, which stops the reader on a property name, so each branch calls
 * Next to reach the value and unknown names fall to SkipValue. Arrays use FirstElement/NextElement
 * in the same way. Arrays are first sized by CountElements or CountRows, which scan a copy of the
 * reader, and then filled in a second pass. Accessibility reads can share one AxStrings so
 * repeated short values become one string instance, and truncated input or a token other than the
 * one Expect demands raises JsonException.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Dalrotix.Core.Accessibility.Cdp;

/// <summary>
/// Reads the CDP payloads straight into packed columns.
///
/// The replies are the size of the page, so none round-trips through
/// <see cref="JsonElement"/> or <see cref="JsonDocument"/>.
/// </summary>
internal static class CdpPayloadReader
{
    /// <summary>
    /// Top-level keys may come in any order. documents and strings stay empty arrays when absent,
    /// and needs is passed down to ReadLayout, which keeps only the layout columns it asks for.
    /// </summary>
    public static DomSnapshotPayload ReadSnapshot(ReadOnlySpan<byte> json, SnapshotNeeds needs = SnapshotNeeds.Bounds)
    {
        var reader = new Utf8JsonReader(json);
        // Moves onto the root token. FirstProperty then requires StartObject, or treats a literal
        // null root as an empty reply.
        Next(ref reader);

        var documents = Array.Empty<DomSnapshotDocument>();
        var strings = Array.Empty<string>();

        for (var ok = FirstProperty(ref reader); ok; ok = NextProperty(ref reader))
        {
            if (reader.ValueTextEquals("documents"u8))
            {
                Next(ref reader);
                // CountElements receives a copy of the reader, so it counts ahead without moving
                // this one. The array is then sized exactly and filled by the loop below.
                documents = new DomSnapshotDocument[CountElements(reader)];
                var i = 0;
                for (var element = FirstElement(ref reader); element; element = NextElement(ref reader))
                {
                    // ReadDocument returns with the reader on the document's EndObject, which is
                    // where NextElement expects to resume.
                    documents[i++] = ReadDocument(ref reader, needs);
                }
            }
            else if (reader.ValueTextEquals("strings"u8))
            {
                Next(ref reader);
                // A JSON null entry in the table becomes an empty string, so every index into
                // Strings yields a non-null value.
                strings = ReadStringArray(ref reader);
            }
            else
            {
                SkipValue(ref reader);
            }
        }

        return new DomSnapshotPayload { Documents = documents, Strings = strings };
    }

    public static AxNode[] ReadAxTree(ReadOnlySpan<byte> json)
    {
        // A fresh AxStrings means interning is scoped to this one reply.
        return ReadAxTree(json, new AxStrings());
    }

    /// <summary>
    /// Passing the same AxStrings to several reads lets roles and property values from all of them
    /// share instances, under the single-threaded rule of AxStrings.
    /// </summary>
    public static AxNode[] ReadAxTree(ReadOnlySpan<byte> json, AxStrings strings)
    {
        var reader = new Utf8JsonReader(json);
        Next(ref reader);

        var nodes = Array.Empty<AxNode>();

        for (var ok = FirstProperty(ref reader); ok; ok = NextProperty(ref reader))
        {
            if (reader.ValueTextEquals("nodes"u8))
            {
                Next(ref reader);
                nodes = new AxNode[CountElements(reader)];
                var i = 0;
                for (var element = FirstElement(ref reader); element; element = NextElement(ref reader))
                {
                    nodes[i++] = ReadAxNode(ref reader, strings);
                }
            }
            else
            {
                SkipValue(ref reader);
            }
        }

        return nodes;
    }

    /// <summary>
    /// Recurses once per level of children, so nesting depth is bounded by the reader's MaxDepth as
    /// set in ReadDescribedNode. A null nodeName becomes empty, while nodeValue keeps null.
    /// </summary>
    private static DescribedNode ReadDescribed(ref Utf8JsonReader reader)
    {
        var node = new DescribedNode();

        for (var ok = FirstProperty(ref reader); ok; ok = NextProperty(ref reader))
        {
            if (reader.ValueTextEquals("backendNodeId"u8))
            {
                Next(ref reader);
                // GetInt32 throws for a non-number token or a value outside the int range.
                node.BackendNodeId = reader.GetInt32();
            }
            else if (reader.ValueTextEquals("nodeType"u8))
            {
                Next(ref reader);
                node.NodeType = reader.GetInt32();
            }
            else if (reader.ValueTextEquals("nodeName"u8))
            {
                Next(ref reader);
                node.NodeName = reader.GetString() ?? string.Empty;
            }
            else if (reader.ValueTextEquals("childNodeCount"u8))
            {
                Next(ref reader);
                node.ChildNodeCount = reader.GetInt32();
            }
            else if (reader.ValueTextEquals("nodeValue"u8))
            {
                Next(ref reader);
                node.NodeValue = reader.GetString();
            }
            else if (reader.ValueTextEquals("attributes"u8))
            {
                Next(ref reader);
                node.Attributes = ReadStringArray(ref reader);
            }
            else if (reader.ValueTextEquals("children"u8))
            {
                Next(ref reader);
                // Children are counted on a reader copy first, so the array is allocated at its
                // final size before any child is parsed.
                var children = new DescribedNode[CountElements(reader)];
                var i = 0;
                for (var element = FirstElement(ref reader); element; element = NextElement(ref reader))
                {
                    children[i++] = ReadDescribed(ref reader);
                }

                node.Children = children;
            }
            else
            {
                SkipValue(ref reader);
            }
        }

        return node;
    }

    /// <summary>
    /// Throws only when no node key is present. A node of JSON null yields an empty DescribedNode,
    /// because FirstProperty treats null as an empty object and ReadDescribed returns its defaults.
    /// </summary>
    public static DescribedNode ReadDescribedNode(ReadOnlySpan<byte> json)
    {
        // A described node is nested children deep, so a deep page can
        // out-run the default depth ceiling.
        var reader = new Utf8JsonReader(json, new JsonReaderOptions { MaxDepth = 4096 });
        Next(ref reader);

        DescribedNode? node = null;

        for (var ok = FirstProperty(ref reader); ok; ok = NextProperty(ref reader))
        {
            if (reader.ValueTextEquals("node"u8))
            {
                Next(ref reader);
                node = ReadDescribed(ref reader);
            }
            else
            {
                SkipValue(ref reader);
            }
        }

        return node ?? throw new JsonException("The DOM.describeNode reply has no node.");
    }

    /// <summary>
    /// The four header fields are read as integers and stay -1 when absent. The nodes and layout
    /// values are nested objects, handed on to ReadNodes and ReadLayout with the reader on their
    /// StartObject.
    /// </summary>
    private static DomSnapshotDocument ReadDocument(ref Utf8JsonReader reader, SnapshotNeeds needs)
    {
        var document = new DomSnapshotDocument();

        for (var ok = FirstProperty(ref reader); ok; ok = NextProperty(ref reader))
        {
            if (reader.ValueTextEquals("documentURL"u8))
            {
                Next(ref reader);
                document.DocumentUrl = reader.GetInt32();
            }
            else if (reader.ValueTextEquals("frameId"u8))
            {
                Next(ref reader);
                document.FrameId = reader.GetInt32();
            }
            else if (reader.ValueTextEquals("publicId"u8))
            {
                Next(ref reader);
                document.PublicId = reader.GetInt32();
            }
            else if (reader.ValueTextEquals("systemId"u8))
            {
                Next(ref reader);
                document.SystemId = reader.GetInt32();
            }
            else if (reader.ValueTextEquals("nodes"u8))
            {
                Next(ref reader);
                ReadNodes(ref reader, document);
            }
            else if (reader.ValueTextEquals("layout"u8))
            {
                Next(ref reader);
                ReadLayout(ref reader, document, needs);
            }
            else
            {
                SkipValue(ref reader);
            }
        }

        return document;
    }

    /// <summary>
    /// Each key fills one column in node order. attributes becomes packed rows, one per node, and
    /// the four rare-value keys become maps keyed by node index.
    /// </summary>
    private static void ReadNodes(ref Utf8JsonReader reader, DomSnapshotDocument document)
    {
        for (var ok = FirstProperty(ref reader); ok; ok = NextProperty(ref reader))
        {
            if (reader.ValueTextEquals("parentIndex"u8))
            {
                Next(ref reader);
                document.ParentIndex = ReadIntArray(ref reader);
            }
            else if (reader.ValueTextEquals("nodeType"u8))
            {
                Next(ref reader);
                document.NodeType = ReadIntArray(ref reader);
            }
            else if (reader.ValueTextEquals("nodeName"u8))
            {
                Next(ref reader);
                document.NodeName = ReadIntArray(ref reader);
            }
            else if (reader.ValueTextEquals("nodeValue"u8))
            {
                Next(ref reader);
                document.NodeValue = ReadIntArray(ref reader);
            }
            else if (reader.ValueTextEquals("backendNodeId"u8))
            {
                Next(ref reader);
                document.BackendNodeId = ReadIntArray(ref reader);
            }
            else if (reader.ValueTextEquals("attributes"u8))
            {
                Next(ref reader);
                // Each node's attributes arrive as an inner array, so ReadIntRows packs them into
                // one flat array with offsets.
                document.Attributes = ReadIntRows(ref reader);
            }
            else if (reader.ValueTextEquals("contentDocumentIndex"u8))
            {
                Next(ref reader);
                document.ContentDocumentIndex = ReadRareInts(ref reader);
            }
            else if (reader.ValueTextEquals("shadowRootType"u8))
            {
                Next(ref reader);
                document.ShadowRootType = ReadRareInts(ref reader);
            }
            else if (reader.ValueTextEquals("pseudoType"u8))
            {
                Next(ref reader);
                document.PseudoType = ReadRareInts(ref reader);
            }
            else if (reader.ValueTextEquals("inputValue"u8))
            {
                Next(ref reader);
                document.InputValue = ReadRareInts(ref reader);
            }
            else
            {
                SkipValue(ref reader);
            }
        }
    }

    /// <summary>
    /// A key whose flag is missing from needs fails its test and falls through to SkipValue, so
    /// that column keeps its default: an empty array, or a default PackedRows whose Count is 0.
    /// nodeIndex and styles are kept whatever needs holds.
    /// </summary>
    private static void ReadLayout(ref Utf8JsonReader reader, DomSnapshotDocument document, SnapshotNeeds needs)
    {
        for (var ok = FirstProperty(ref reader); ok; ok = NextProperty(ref reader))
        {
            if (reader.ValueTextEquals("nodeIndex"u8))
            {
                Next(ref reader);
                document.LayoutNodeIndex = ReadIntArray(ref reader);
            }
            else if (reader.ValueTextEquals("styles"u8))
            {
                Next(ref reader);
                document.LayoutStyles = ReadIntRows(ref reader);
            }
            else if (reader.ValueTextEquals("bounds"u8) && needs.HasFlag(SnapshotNeeds.Bounds))
            {
                Next(ref reader);
                // Each layout entry's bounds are one inner array of numbers, packed as one row.
                document.LayoutBounds = ReadDoubleRows(ref reader);
            }
            else if (reader.ValueTextEquals("paintOrders"u8) && needs.HasFlag(SnapshotNeeds.PaintOrder))
            {
                Next(ref reader);
                document.LayoutPaintOrder = ReadIntArray(ref reader);
            }
            else if (reader.ValueTextEquals("scrollRects"u8) && needs.HasFlag(SnapshotNeeds.Rects))
            {
                Next(ref reader);
                document.LayoutScrollRects = ReadDoubleRows(ref reader);
            }
            else if (reader.ValueTextEquals("clientRects"u8) && needs.HasFlag(SnapshotNeeds.Rects))
            {
                Next(ref reader);
                document.LayoutClientRects = ReadDoubleRows(ref reader);
            }
            else if (reader.ValueTextEquals("blendedBackgroundColors"u8) && needs.HasFlag(SnapshotNeeds.Colours))
            {
                Next(ref reader);
                document.LayoutBlendedBackground = ReadIntArray(ref reader);
            }
            else if (reader.ValueTextEquals("textColorOpacities"u8) && needs.HasFlag(SnapshotNeeds.Colours))
            {
                Next(ref reader);
                document.LayoutTextOpacity = ReadDoubleArray(ref reader);
            }
            else
            {
                SkipValue(ref reader);
            }
        }
    }

    /// <summary>
    /// Rare-value blocks are sparse, <c>{ index, value }</c>, so they load
    /// into maps.
    /// </summary>
    private static Dictionary<int, int> ReadRareInts(ref Utf8JsonReader reader)
    {
        // A block missing index or value leaves that side empty, which yields an empty map.
        var indices = Array.Empty<int>();
        var values = Array.Empty<int>();

        for (var ok = FirstProperty(ref reader); ok; ok = NextProperty(ref reader))
        {
            if (reader.ValueTextEquals("index"u8))
            {
                Next(ref reader);
                indices = ReadIntArray(ref reader);
            }
            else if (reader.ValueTextEquals("value"u8))
            {
                Next(ref reader);
                values = ReadIntArray(ref reader);
            }
            else
            {
                SkipValue(ref reader);
            }
        }

        // Pairs by position up to the shorter array, so extra entries on either side are dropped,
        // and a repeated index keeps its last value. Example: index [3, 7] with value [1, 2] gives
        // {3: 1, 7: 2}.
        var map = new Dictionary<int, int>(Math.Min(indices.Length, values.Length));
        for (var i = 0; i < indices.Length && i < values.Length; i++)
        {
            map[indices[i]] = values[i];
        }

        return map;
    }

    /// <summary>
    /// role is read with sharing and name without. backendDOMNodeId and ignored use GetInt32 and
    /// GetBoolean, which throw on other token kinds.
    /// </summary>
    private static AxNode ReadAxNode(ref Utf8JsonReader reader, AxStrings strings)
    {
        var node = new AxNode();

        for (var ok = FirstProperty(ref reader); ok; ok = NextProperty(ref reader))
        {
            if (reader.ValueTextEquals("backendDOMNodeId"u8))
            {
                Next(ref reader);
                node.BackendDomNodeId = reader.GetInt32();
            }
            else if (reader.ValueTextEquals("ignored"u8))
            {
                Next(ref reader);
                node.Ignored = reader.GetBoolean();
            }
            else if (reader.ValueTextEquals("role"u8))
            {
                Next(ref reader);
                node.Role = ReadAxValue(ref reader, strings, share: true);
            }
            else if (reader.ValueTextEquals("name"u8))
            {
                Next(ref reader);
                node.Name = ReadAxValue(ref reader, strings, share: false);
            }
            else if (reader.ValueTextEquals("ignoredReasons"u8))
            {
                // Only the reasons' names are kept, and they share.
                Next(ref reader);
                // Sized on a reader copy, like every array here. Each reason object is parsed in
                // full by ReadAxProperty, and only its name is stored.
                var reasons = new string[CountElements(reader)];
                var i = 0;
                for (var element = FirstElement(ref reader); element; element = NextElement(ref reader))
                {
                    reasons[i++] = ReadAxProperty(ref reader, strings).Name;
                }

                node.IgnoredReasons = reasons;
            }
            else if (reader.ValueTextEquals("properties"u8))
            {
                Next(ref reader);
                var properties = new AxProperty[CountElements(reader)];
                var i = 0;
                for (var element = FirstElement(ref reader); element; element = NextElement(ref reader))
                {
                    properties[i++] = ReadAxProperty(ref reader, strings);
                }

                node.Properties = properties;
            }
            else
            {
                SkipValue(ref reader);
            }
        }

        return node;
    }

    /// <summary>
    /// name defaults to empty and value to null when absent. The name token is handed straight to
    /// Share, while value is an AXValue object unwrapped by ReadAxValue.
    /// </summary>
    private static AxProperty ReadAxProperty(ref Utf8JsonReader reader, AxStrings strings)
    {
        var name = string.Empty;
        string? value = null;

        for (var ok = FirstProperty(ref reader); ok; ok = NextProperty(ref reader))
        {
            if (reader.ValueTextEquals("name"u8))
            {
                Next(ref reader);
                name = strings.Share(ref reader);
            }
            else if (reader.ValueTextEquals("value"u8))
            {
                Next(ref reader);
                value = ReadAxValue(ref reader, strings, share: true);
            }
            else
            {
                SkipValue(ref reader);
            }
        }

        return new AxProperty(name, value);
    }

    /// <summary>
    /// Reads an AXValue's <c>value</c>, as a shared instance when
    /// <paramref name="share"/> is set.
    /// </summary>
    private static string? ReadAxValue(ref Utf8JsonReader reader, AxStrings strings, bool share)
    {
        // Stays null when the object is null, has no value key, or holds a null, object or array
        // value.
        string? value = null;

        for (var ok = FirstProperty(ref reader); ok; ok = NextProperty(ref reader))
        {
            if (!reader.ValueTextEquals("value"u8))
            {
                SkipValue(ref reader);
                continue;
            }

            Next(ref reader);
            // Only string, number and boolean tokens give text. If several value keys appear, the
            // last one wins.
            value = reader.TokenType is JsonTokenType.String
                or JsonTokenType.Number or JsonTokenType.True or JsonTokenType.False
                ? share ? strings.Share(ref reader) : ScalarText(ref reader)
                : null;

            // Structured values (objects, arrays) cannot be represented;
            // skipping steps over them.
            reader.Skip();
        }

        return value;
    }

    /// <summary>
    /// The widest value interned; wider values pass through unshared.
    /// </summary>
    private const int ShareWidth = 64;

    /// <summary>
    /// Unescaped strings of at most <see cref="ShareWidth"/> bytes share one
    /// instance each.
    ///
    /// An instance belongs to one read and is single-threaded.
    /// </summary>
    internal sealed class AxStrings
    {
        /// <summary>
        /// Holds each shared string as both key and value under ordinal comparison, so a hit hands
        /// back the first instance built for that text.
        /// </summary>
        private readonly Dictionary<string, string> _seen = new(StringComparer.Ordinal);

        /// <summary>
        /// Works on the current token's raw bytes, so for a number or boolean it shares the literal
        /// text as written.
        /// </summary>
        public string Share(ref Utf8JsonReader reader)
        {
            // Escaped values would be decoded against a lookup that cannot
            // match them; take the allocating path for those.
            Span<char> witness = stackalloc char[ShareWidth];
            // A UTF-8 value of at most 64 bytes can never decode to more than 64 chars, since each
            // char takes at least one byte, so the stack buffer always fits.
            if (!reader.ValueIsEscaped && reader.ValueSpan.Length <= witness.Length)
            {
                var written = Encoding.UTF8.GetChars(reader.ValueSpan, witness);
                // The span-keyed alternate lookup probes the dictionary without building a string,
                // so a hit allocates nothing.
                var lookup = _seen.GetAlternateLookup<ReadOnlySpan<char>>();

                if (lookup.TryGetValue(witness[..written], out var shared))
                {
                    return shared;
                }

                // A miss allocates once and stores the string under itself, so later equal spans
                // return this instance.
                var value = new string(witness[..written]);
                _seen[value] = value;
                return value;
            }

            // Escaped or wider values get a new string on each call and are never added to the
            // table.
            return ScalarText(ref reader);
        }
    }

    /// <summary>
    /// Strings are unescaped through GetString, while numbers keep their exact source text, so 1.50
    /// stays "1.50" rather than being reformatted.
    /// </summary>
    private static string ScalarText(ref Utf8JsonReader reader)
    {
        return reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString() ?? string.Empty,
            JsonTokenType.True => "true",
            JsonTokenType.False => "false",
            _ => Encoding.UTF8.GetString(reader.ValueSpan),
        };
    }

    /// <summary>
    /// Entered with the reader on an object's start token or on null. Returns false for null and
    /// for an empty object; otherwise it leaves the reader on the first property name.
    /// </summary>
    private static bool FirstProperty(ref Utf8JsonReader reader)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return false;
        }

        Expect(ref reader, JsonTokenType.StartObject);
        return NextProperty(ref reader);
    }

    /// <summary>
    /// Advances from the last token of the previous value. For a container value, the caller must
    /// already stand on its end token, which the Read helpers, SkipValue and the element loops all
    /// leave it on.
    /// </summary>
    private static bool NextProperty(ref Utf8JsonReader reader)
    {
        Next(ref reader);
        if (reader.TokenType == JsonTokenType.EndObject)
        {
            return false;
        }

        Expect(ref reader, JsonTokenType.PropertyName);
        return true;
    }

    /// <summary>
    /// Called on a property name. Next moves to the value, and Skip moves to its closing token when
    /// it is an object or array, leaving a scalar in place.
    /// </summary>
    private static void SkipValue(ref Utf8JsonReader reader)
    {
        Next(ref reader);
        reader.Skip();
    }

    /// <summary>
    /// Requires StartArray, so a null where an array is expected raises JsonException, unlike a
    /// null object in FirstProperty.
    /// </summary>
    private static bool FirstElement(ref Utf8JsonReader reader)
    {
        Expect(ref reader, JsonTokenType.StartArray);
        return NextElement(ref reader);
    }

    /// <summary>
    /// Returns false once the reader sits on EndArray, where every element loop leaves it.
    /// </summary>
    private static bool NextElement(ref Utf8JsonReader reader)
    {
        Next(ref reader);
        return reader.TokenType != JsonTokenType.EndArray;
    }

    /// <summary>
    /// Takes the reader by value, so this struct copy scans to the matching EndArray while the
    /// caller's reader stays on StartArray. Skip jumps over nested containers, so each element
    /// counts once. Example: [1, [2, 3], {}] counts 3.
    /// </summary>
    private static int CountElements(Utf8JsonReader reader)
    {
        Expect(ref reader, JsonTokenType.StartArray);

        var count = 0;
        // Next throws instead of returning false, so the loop ends only on EndArray.
        while (Next(ref reader) && reader.TokenType != JsonTokenType.EndArray)
        {
            count++;
            reader.Skip();
        }

        return count;
    }

    private static int[] ReadIntArray(ref Utf8JsonReader reader)
    {
        var values = new int[CountElements(reader)];

        var i = 0;
        for (var ok = FirstElement(ref reader); ok; ok = NextElement(ref reader))
        {
            values[i++] = reader.GetInt32();
        }

        return values;
    }

    private static double[] ReadDoubleArray(ref Utf8JsonReader reader)
    {
        var values = new double[CountElements(reader)];

        var i = 0;
        for (var ok = FirstElement(ref reader); ok; ok = NextElement(ref reader))
        {
            values[i++] = reader.GetDouble();
        }

        return values;
    }

    private static string[] ReadStringArray(ref Utf8JsonReader reader)
    {
        var values = new string[CountElements(reader)];

        var i = 0;
        for (var ok = FirstElement(ref reader); ok; ok = NextElement(ref reader))
        {
            values[i++] = reader.GetString() ?? string.Empty;
        }

        return values;
    }

    /// <summary>
    /// Packs an array of arrays into one flat array plus offsets, with the row count and total
    /// length found first so both arrays are allocated exactly. Example: [[1, 2], [], [3]] gives
    /// values [1, 2, 3] and offsets [0, 2, 2, 3].
    /// </summary>
    private static PackedRows<int> ReadIntRows(ref Utf8JsonReader reader)
    {
        var (rows, values) = CountRows(reader);
        var offsets = new int[rows + 1];
        var all = new int[values];

        var row = 0;
        var at = 0;
        for (var inRow = FirstElement(ref reader); inRow; inRow = NextElement(ref reader))
        {
            for (var within = FirstElement(ref reader); within; within = NextElement(ref reader))
            {
                all[at++] = reader.GetInt32();
            }

            // offsets[0] stays 0, and each finished row records where the next one starts, so an
            // empty row repeats the previous offset.
            offsets[++row] = at;
        }

        return new PackedRows<int>(all, offsets);
    }

    /// <summary>
    /// Same two-pass packing as ReadIntRows, with doubles.
    /// </summary>
    private static PackedRows<double> ReadDoubleRows(ref Utf8JsonReader reader)
    {
        var (rows, values) = CountRows(reader);
        var offsets = new int[rows + 1];
        var all = new double[values];

        var row = 0;
        var at = 0;
        for (var inRow = FirstElement(ref reader); inRow; inRow = NextElement(ref reader))
        {
            for (var within = FirstElement(ref reader); within; within = NextElement(ref reader))
            {
                all[at++] = reader.GetDouble();
            }

            offsets[++row] = at;
        }

        return new PackedRows<double>(all, offsets);
    }

    /// <summary>
    /// Walks a reader copy two levels deep. Each row must itself be an array, or FirstElement
    /// throws.
    /// </summary>
    private static (int Rows, int Values) CountRows(Utf8JsonReader reader)
    {
        var rows = 0;
        var values = 0;

        for (var inRow = FirstElement(ref reader); inRow; inRow = NextElement(ref reader))
        {
            rows++;
            for (var within = FirstElement(ref reader); within; within = NextElement(ref reader))
            {
                values++;
            }
        }

        return (rows, values);
    }

    /// <summary>
    /// Read returns false only when the input runs out, so a truncated payload becomes a
    /// JsonException here, and every caller may assume that a next token exists.
    /// </summary>
    private static bool Next(ref Utf8JsonReader reader)
    {
        if (!reader.Read())
        {
            throw new JsonException("The CDP payload ended before its JSON was complete.");
        }

        return true;
    }

    private static void Expect(ref Utf8JsonReader reader, JsonTokenType tokenType)
    {
        if (reader.TokenType != tokenType)
        {
            throw new JsonException($"Expected {tokenType} in the CDP payload, found {reader.TokenType}.");
        }
    }
}
