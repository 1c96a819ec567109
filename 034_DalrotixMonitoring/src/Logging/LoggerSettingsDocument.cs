using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalrotix.Monitoring.Logging;

/// Represents a JSON configuration document that can be read and modified by key path.
public sealed class LoggerSettingsDocument
{
    /// <summary>
    /// Null until a file is parsed; any read, write or save then replaces null with an empty
    /// object.
    /// </summary>
    private JsonNode? _doc;

    public LoggerSettingsDocument()
    {
    }

    /// Initializes a new instance by parsing the JSON file at the specified path.
    public LoggerSettingsDocument(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Property names match case-insensitively, so "logging" finds "Logging"; JSON comments in
        // the file are skipped.
        _doc = JsonNode.Parse(stream, new JsonNodeOptions { PropertyNameCaseInsensitive = true }, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });;
    }

    /// Gets or sets a value using colon-delimited key paths (e.g. <c>"Settings:NotificationProcessor:Logging:Level"</c>).
    public JsonNode? this[string key]
    {
        get => GetValue(key);
        set => SetValue(key, value);
    }

    private JsonNode? GetValue(string key)
    {
        var parent = GetParentNode(key, false, out var targetProperty);
        // Returns null when any intermediate segment is missing; reading never creates nodes.
        return parent?[targetProperty];
    }

    private void SetValue(string key, JsonNode? value)
    {
        var parent = GetParentNode(key, true, out var targetProperty);
        // With create set, every missing segment is added, so a parent always comes back. A
        // segment that already holds a value or array rather than an object throws.
        parent![targetProperty] = value;
    }

    private JsonNode? GetParentNode(string key, bool create, out string targetProperty)
    {
        // Example: "Settings:Logging:Level" walks Settings then Logging and targets Level. A key
        // without a colon targets a root property.
        var tokens = key.Split(':');
        targetProperty = tokens[^1];
        _doc ??= new JsonObject();

        var node = _doc.Root;
        for (var i = 0; i < tokens.Length - 1; i++)
        {
            var child = node[tokens[i]];
            if (child is null)
            {
                if (!create)
                {
                    return null;
                }
                child = new JsonObject();
                node[tokens[i]] = child;
            }
            node = child;
        }
        return node;
    }

    /// Saves the document as indented JSON to the specified file path.
    public void Save(string path)
    {
        // FileMode.Create truncates an existing file before writing.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        // An empty document is saved as {}.
        _doc ??= new JsonObject();
        _doc.WriteTo(writer);
    }
}
