/*
 * Builds the schema.org vocabulary from a JSON-LD resource embedded in the assembly and exposes
 * its classes, properties and enumeration values through static dictionaries. BuildSchema
 * serialises the build behind a lock; TryBuildSchema opens the resource, and Load copies it to
 * memory, skips any byte order mark and walks the "@graph" array with a Utf8JsonReader fed in
 * chunks. DeserializeGraph turns each node into a class, property or enumeration value according
 * to its @type, and the helper readers consume nested values so the reader is left at the next
 * property name. Every read goes through ReadFromStream, which refills the shared buffer and
 * rebuilds the reader when a token is cut off at the buffer's end. Only labelled schema.org nodes
 * reach SchemaVocabulary.Build, and the result replaces the current vocabulary in one assignment.
 */
using System.Buffers;
using System.Text.Json;

namespace Dalrotix.Analysers.StructuredData.SchemaOrg;

public sealed class SchemaJsonReader
{
    private const string SchemaResourceName
        = "Dalrotix.Analysers.StructuredData.Resources.all-layers.jsonld";

    private static readonly SchemaObject Empty = new SchemaEmptyObject();
    private static readonly bool _endOfFile;

    /// <summary>
    /// UTF-8 literals let property names be compared against the reader's raw bytes without
    /// allocating a string for each name.
    /// </summary>
    private static ReadOnlySpan<byte> IdSequence => "@id"u8;
    private static ReadOnlySpan<byte> LabelSequence => "rdfs:label"u8;
    private static ReadOnlySpan<byte> SupersededBySequence => "schema:supersededBy"u8;
    private static ReadOnlySpan<byte> TypeSequence => "@type"u8;
    private static ReadOnlySpan<byte> ValueSequence => "@value"u8;
    private static ReadOnlySpan<byte> DomainIncludesSequence => "schema:domainIncludes"u8;
    private static ReadOnlySpan<byte> RangeIncludesSequence => "schema:rangeIncludes"u8;
    private static ReadOnlySpan<byte> SubClassOfSequence => "rdfs:subClassOf"u8;

    /// <summary>
    /// These accessors read whichever vocabulary is current, so before a successful build they
    /// reflect the default SchemaVocabulary and afterwards the loaded one.
    /// </summary>
    public static Dictionary<string, SchemaClass> Classes => _vocabulary.Classes;

    public static Dictionary<string, SchemaProperty> Properties => _vocabulary.Properties;

    public static Dictionary<string, SchemaEnumerationValue> Enumeration => _vocabulary.Enumeration;

    public static Dictionary<string, List<string>> PropertyEnumerationIncludes => _vocabulary.PropertyEnumerationIncludes;

    internal static Dictionary<string, HashSet<string>> PropertyEnumerationSets => _vocabulary.PropertyEnumerationSets;

    public static Dictionary<string, List<SchemaProperty>> ClassProperties => _vocabulary.ClassProperties;

    public static Dictionary<string, string[]> ClassSubTypes => _vocabulary.ClassSubTypes;

    /// <summary>
    /// Volatile so that a thread taking the fast path in BuildSchema sees the fully built
    /// vocabulary once another thread has assigned it.
    /// </summary>
    private static volatile SchemaVocabulary _vocabulary = new();

    private static readonly object BuildLocker = new();


    public static bool BuildSchema(Serilog.ILogger logger)
    {
        // fast path, avoid locking all the time
        if (Classes.Count > 0) {
            return true;
        }
        lock (BuildLocker) {
            if (Classes.Count > 0) {
                return true; // a parallel caller built it while we waited
            }
            // On failure _vocabulary is not replaced and Classes stays empty, so a later call
            // takes the lock and tries the build again.
            return TryBuildSchema(logger);
        }
    }

    private static bool TryBuildSchema(Serilog.ILogger logger)
    {
        try {
            // The resource is looked up in the assembly that defines SchemaRepository, so the
            // resource name must match an embedded file of that assembly.
            var assembly = typeof(SchemaRepository).Assembly;
            using var stream = Dalrotix.Common.Extensions.EmbeddedResourceExtensions.EmbeddedResourceToStream(SchemaResourceName, assembly);
            var vocabulary = Load(stream, logger);
            // An empty result counts as a failure and is not published, which keeps the
            // Classes.Count > 0 check in BuildSchema meaning "built".
            if (vocabulary.Classes.Count == 0) {
                logger.Error("Schema dataset {ResourceName} contained no schema.org classes", SchemaResourceName);
                return false;
            }
            // The whole vocabulary is swapped in one reference assignment, so readers see either
            // the old one or the complete new one, never a half-filled one.
            _vocabulary = vocabulary;
            return true;
        }
        catch(Exception ex) {
            logger.Error(ex, "Error while parsing schema dataset {ResourceName}", SchemaResourceName);
            return false;
        }
    }

    internal static SchemaVocabulary Load(Stream source, Serilog.ILogger logger)
    {
        // JsonReader can only handle UTF-8 JSON, so parse from a memory stream copied from the source stream
        using var stream = new MemoryStream();
        source.CopyTo(stream);

        // GetCursor returns the length of any byte order mark found, e.g. 3 for EF BB BF, so the
        // JSON reader starts at the first character after it.
        stream.Position = Bom.GetCursor(stream);
        
        byte[] buffer = new byte[4096];
        // Only the first 4096 bytes are loaded here; the reader is not marked final, and
        // GetMoreBytesFromStream pulls in the rest as tokens run past this chunk.
        stream.Read(buffer);

        var jsonReader = new Utf8JsonReader(buffer, isFinalBlock: false, default);
        var list = new List<SchemaObject>();

        while (ReadFromStream(stream, ref buffer, ref jsonReader))
        {
            // Everything outside the "@graph" property, such as "@context", is stepped over token
            // by token without being interpreted.
            if (jsonReader.TokenType == JsonTokenType.PropertyName
                && jsonReader.ValueTextEquals("@graph"))
            {
                // This inner loop keeps reading after the graph array ends, so any later top-level
                // arrays are also treated as graphs until the document runs out.
                while (ReadFromStream(stream, ref buffer, ref jsonReader))
                {
                    if (jsonReader.TokenType == JsonTokenType.StartArray)
                    {
                        DeserializeGraph(stream, ref buffer, ref jsonReader, list);
                    }
                }
            }
        }        
            
        var schemaOrgList = new List<SchemaObject>(list.Count);
        var skipped = 0;
        foreach (var schemaObject in list) {
            // A node is kept only if its id has a schema.org prefix and it got a non-empty label;
            // e.g. an id of "rdfs:Class" or a node without rdfs:label is counted as skipped.
            if (IsSchemaOrgTerm(schemaObject.Id) && !string.IsNullOrEmpty(schemaObject.Label)) {
                schemaOrgList.Add(schemaObject);
            } else {
                skipped++;
            }
        }

        if (skipped > 0) {
            logger.Debug("Skipped {Count} non-schema.org or unlabelled nodes in the schema dataset", skipped);
        }

        return SchemaVocabulary.Build(schemaOrgList);
    }

    // only terms that are actual schema.org vocabulary are reconstructed.
    // sanity check, to ensure that it does in fact start with schema-something.
    internal static bool IsSchemaOrgTerm(string? id) =>
        id != null
        && (id.StartsWith("schema:", StringComparison.Ordinal)
            || id.StartsWith("https://schema.org/", StringComparison.Ordinal)
            || id.StartsWith("http://schema.org/", StringComparison.Ordinal));

    private static void DeserializeGraph(Stream stream, ref byte[] buffer, ref Utf8JsonReader reader, List<SchemaObject> list)
    {
        while (ReadFromStream(stream, ref buffer, ref reader))
        {
            if (reader.TokenType == JsonTokenType.EndArray)
            {
                break;
            }

            if (reader.TokenType == JsonTokenType.StartObject)
            {
                // track over the object, collecting and reconstructing the reading as we go
                var id = string.Empty;
                // The concrete node is only created when @type is read, so @id must come before
                // @type in the object; otherwise the node keeps an empty id and is later dropped
                // by IsSchemaOrgTerm.
                var schemaObject = Empty; // intialise the schemaObject so we can assign the instance as we go and catch cases where we don't know the type

                while (ReadFromStream(stream, ref buffer, ref reader))
                {
                    if (reader.TokenType == JsonTokenType.EndObject)
                    {
                        break;
                    }
                    if (reader.TokenType != JsonTokenType.PropertyName)
                    {
                        continue;
                    }

                    var propertySpan = reader.ValueSpan;
                    // ValueSpan holds the property name's bytes, so each branch below reads the
                    // value itself and must leave the reader on the value's last token.
                    if (propertySpan.SequenceEqual(IdSequence))
                    {
                        ReadFromStream(stream, ref buffer, ref reader);
                        // The id is only stored locally here and is copied into the node when
                        // @type creates it.
                        id = reader.GetString()!;
                        continue;
                    }
                    if (propertySpan.SequenceEqual(TypeSequence))
                    {
                        ReadFromStream(stream, ref buffer, ref reader);
                        var types = new List<string>();
                        if (reader.TokenType == JsonTokenType.StartArray)
                        {
                            while (ReadFromStream(stream, ref buffer, ref reader))
                            {
                                if (reader.TokenType == JsonTokenType.EndArray)
                                {
                                    break;
                                }
                                types.Add(reader.GetString()!);
                            }
                        } else
                        {
                            types.Add(reader.GetString()!);
                        }

                        // needing to check against strings sucks,
                        // but @type in this ontology does not distinguish between rdf and rdfs nodes
                        if (types.Any(type => string.Equals(type, "rdfs:Class", StringComparison.OrdinalIgnoreCase)))
                        {
                            // A node whose types include "rdfs:Class" becomes a class even if it
                            // also lists other types, since this check runs before the property
                            // check.
                            schemaObject = new SchemaClass { Id = id, Types = types };
                        }
                        else if (types.Any(type => string.Equals(type, "rdf:Property", StringComparison.OrdinalIgnoreCase)))
                        {
                            schemaObject = new SchemaProperty { Id = id, Types = types };
                        }
                        else
                        {
                            // there's no way to distinguish between enumerations and enumeration values without checking against valid Ids
                            schemaObject = new SchemaEnumerationValue { Id = id, Types = types };
                        }

                        // Only nodes with an @type are added to the list; an object without one is
                        // read through and discarded.
                        list.Add(schemaObject);
                    }
                    else if (propertySpan.SequenceEqual(LabelSequence))
                    {
                        ReadFromStream(stream, ref buffer, ref reader);
                        // A label is either a plain string or an object such as {"@language": ...,
                        // "@value": ...}; the string form is taken directly.
                        if(reader.TokenType == JsonTokenType.String)
                        {
                            schemaObject.Label = reader.GetString();
                            continue;
                        }

                        // This read moves past the StartObject token, and the loop then scans up
                        // to the object's EndObject, taking the string after "@value" as the
                        // label.
                        ReadFromStream(stream, ref buffer, ref reader);
                        while (reader.TokenType != JsonTokenType.EndObject)
                        {
                            if (reader.TokenType == JsonTokenType.PropertyName
                                && reader.ValueTextEquals(ValueSequence))
                            {
                                ReadFromStream(stream, ref buffer, ref reader);
                                schemaObject.Label = reader.GetString();
                            }
                            if (!ReadFromStream(stream, ref buffer, ref reader))
                            {
                                break;
                            }
                        }
                    } else if(propertySpan.SequenceEqual(SupersededBySequence))
                    {
                        // supersededBy is kept only for properties; for any other node kind the
                        // whole value is skipped so the reader stays in step.
                        if(schemaObject is not SchemaProperty propertyObject)
                        {
                            IgnoreProperty(stream, ref buffer, ref reader);
                            continue;
                        }

                        // The value is expected as an object like {"@id": "schema:x"}; each
                        // property name inside it is followed by its string, which becomes the
                        // superseding URI.
                        while (ReadFromStream(stream, ref buffer, ref reader))
                        {
                            if (reader.TokenType == JsonTokenType.EndObject)
                            {
                                break;
                            }
                            if (reader.TokenType != JsonTokenType.PropertyName)
                            {
                                continue;
                            }
                            ReadFromStream(stream, ref buffer, ref reader); //advance to the next token only - there'll only be one node or string
                            propertyObject.SupercededBy = new Uri(reader.GetString()!);
                            propertyObject.IsSuperceded = true;
                        }
                    } else if(propertySpan.SequenceEqual(DomainIncludesSequence))
                    {
                        if (schemaObject is not SchemaProperty propertyObject)
                        {
                            IgnoreProperty(stream, ref buffer, ref reader);
                            continue;
                        }
                        // For a value such as
                        // [{"@id":"schema:Person"},{"@id":"schema:Organization"}] this adds two
                        // URIs to the property's domain list.
                        ExtractUriListFromJsonStream(stream, ref buffer, ref reader, propertyObject.DomainIncludes);
                    }
                    else if (propertySpan.SequenceEqual(RangeIncludesSequence))
                    {
                        if (schemaObject is not SchemaProperty propertyObject)
                        {
                            IgnoreProperty(stream, ref buffer, ref reader);
                            continue;
                        }
                        ExtractUriListFromJsonStream(stream, ref buffer, ref reader, propertyObject.RangeIncludes);
                    }
                    else if (propertySpan.SequenceEqual(SubClassOfSequence))
                    {
                        if (schemaObject is not SchemaClass classObject)
                        {
                            IgnoreProperty(stream, ref buffer, ref reader);
                            continue;
                        }
                        // Parent class ids are gathered in the same single-object or array form as
                        // domainIncludes and rangeIncludes.
                        ExtractUriListFromJsonStream(stream, ref buffer, ref reader, classObject.SubClassOfIds);
                    }
                    else
                    {
                        // Any other property, such as a comment, is consumed whole so the next
                        // token seen by this loop is the following property name or the object's
                        // end.
                        IgnoreProperty(stream, ref buffer, ref reader);
                    }
                }
            }          
        }
    }

    // we can use the reader to locate the property and then skip over the reader until the closing (or stop if we're already at the end)
    private static void IgnoreProperty(Stream stream, ref byte[] buffer, ref Utf8JsonReader reader)
    {
        // A string, number, boolean or null value is a single token and is already consumed. An
        // array or object is skipped up to its own closing bracket or brace, past any nested
        // containers.
        ReadFromStream(stream, ref buffer, ref reader);
        // After ReadFromStream the reader sits on the value's first token; a scalar value is a
        // single token and needs nothing more.
        if (reader.TokenType != JsonTokenType.StartArray && reader.TokenType != JsonTokenType.StartObject)
        {
            return; // not skipping, we're done here
        }

        var isArray = reader.TokenType == JsonTokenType.StartArray;
        // The closing token of a container has the same CurrentDepth as its opening token, so
        // nested arrays or objects inside it cannot end the skip early.
        var depth = reader.CurrentDepth;
        // keep track of the count in case the token is a block of items
        while (ReadFromStream(stream, ref buffer, ref reader))
        {
            if (reader.TokenType == (isArray ? JsonTokenType.EndArray : JsonTokenType.EndObject) && reader.CurrentDepth == depth)
            {
                break;
            }
        }
    }

    // extract the unique resource identifier while tracking and maintinaing cursor position
    private static void ExtractUriListFromJsonStream(Stream stream, ref byte[] buffer, ref Utf8JsonReader reader, List<Uri>? uriList)
    {
        ReadFromStream(stream, ref buffer, ref reader);

        // The value is either one object {"@id": ...} or an array of such objects; in the array
        // case EndObject tokens of the items are passed over and only EndArray stops the loop.
        var isArray = reader.TokenType == JsonTokenType.StartArray;
        while (ReadFromStream(stream, ref buffer, ref reader))
        {
            // In the single-object form the object's own EndObject ends the read, leaving the
            // reader on the value's last token as the caller expects.
            if (reader.TokenType == JsonTokenType.EndArray || (!isArray && reader.TokenType == JsonTokenType.EndObject))
            {
                break;
            }
            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                continue;
            }
            ReadFromStream(stream, ref buffer, ref reader);
            // The value token has already been consumed at this point, so a null list still leaves
            // the reader correctly positioned.
            if(uriList == null)
            {
                continue;  // if the uriList is null, relevant properties aren't needed
            }

            // Every property inside the value object, not just "@id", is read as a URI string.
            var uri = new Uri(reader.GetString()!);
            uriList.Add(uri);
        }
    }

    // catch any exceptions that aren't handled.
    private static bool ReadFromStream(Stream stream, ref byte[] buffer, ref Utf8JsonReader reader)
    {
        if(_endOfFile)  return false;

        try
        {
            // Read returns false when the buffer ends in the middle of a token; the buffer is
            // refilled and the same read is retried until a whole token is available.
            while (!reader.Read())
            {
                GetMoreBytesFromStream(stream, ref buffer, ref reader);
            }

            return true;
        }
        catch (JsonException)
        {
            // Any parse or read exception ends the read with false, which unwinds every enclosing
            // while loop and leaves Load with whatever nodes were collected so far.
            return false;
        }
        catch (Exception )
        {
            return false;
        }
    }

    private static void GetMoreBytesFromStream(Stream stream, ref byte[] buffer, ref Utf8JsonReader reader)
    {
        int bytesRead;
        // Bytes past BytesConsumed belong to a token the reader could not finish and must be kept,
        // e.g. with a 4096-byte buffer and 4000 consumed, 96 bytes are carried over.
        if (reader.BytesConsumed < buffer.Length)
        {
            ReadOnlySpan<byte> leftover = buffer.AsSpan((int)reader.BytesConsumed);

            // If nothing was consumed, one token fills the whole buffer, so the buffer is doubled,
            // e.g. from 4096 to 8192 bytes, to leave room for the rest of it.
            if(leftover.Length == buffer.Length)
            {
                Array.Resize(ref buffer, buffer.Length * 2);
            }

            // The unfinished bytes move to the start of the buffer and new data is read in
            // directly after them.
            leftover.CopyTo(buffer);
            bytesRead = stream.Read(buffer.AsSpan(leftover.Length));
        }
        else
        {
            bytesRead = stream.Read(buffer);
        }

        // CurrentState carries the nesting depth and container kind into the new reader, and a
        // zero-byte read marks this block as the final one.
        reader = new Utf8JsonReader(buffer, isFinalBlock: bytesRead == 0, reader.CurrentState);
    }

    // json may start with a Byte Order Mark, we need to detect where it ends
    private static class Bom
    {
        internal static int GetCursor(Stream stream)
        {
            // Longer marks are tested before shorter ones because the UTF-32 little-endian mark FF
            // FE 00 00 starts with the UTF-16 little-endian mark FF FE.
            if (IsMatch(stream, [0xEF, 0xBB, 0xBF])) return 3; //utf-8
            if (IsMatch(stream, [0x00, 0x00, 0xFE, 0xFF])) return 4; //utf-32BE
            if (IsMatch(stream, [0xFF, 0xFE, 0x00, 0x00])) return 4; //utf-32LE
            if (IsMatch(stream, [0xFE, 0xFF])) return 2; //utf-16BE
            if (IsMatch(stream, [0xFF, 0xFE])) return 2; //utf-16LE

            return 0; // failed to find one - maybe it didn't have a BOM
        }

        private static bool IsMatch(Stream stream, byte[] match)
        {
            // Each check rewinds to the start, so the checks do not depend on each other's reads;
            // Load sets the real starting position afterwards.
            stream.Position = 0;
            var bom = new byte[match.Length];
            // ReadExactly throws if the stream holds fewer bytes than the mark being tested.
            stream.ReadExactly(bom);
            var didntMatch = bom.Where((t, i) => t != match[i]);
            return !didntMatch.Any();
        }
    }
}
