/*
 * Reads and writes JsonObject properties addressed by dot-separated paths. AddValue splits the
 * path with SpanSplitter, builds a chain of nested objects for the value, and hands it to
 * AddOrMerge so paths that share a parent end up in the same object. GetValue goes through
 * SelectJsonNode, which walks down one segment at a time and returns either a scalar's parent
 * object with the property name or the node itself, and then converts the result to T. The only
 * state involved is the JsonObject passed in.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalrotix.Core.Extensions;

public static class JsonObjectExtensions
{
    /// <summary>
    /// For "a.b.c" and 5, the code builds {"c":5}, wraps it once to get {"b":{"c":5}}, and merges
    /// that under "a". A path with no dot is added directly, and JsonObject.Add throws if that name
    /// already exists. Doubled or trailing dots produce empty property names.
    /// </summary>
    public static void AddValue(this JsonObject jsonObject, string jsonPath, object value)
    {
        if (jsonPath.Contains('.'))
        {
            var splitPath = new List<string>();
            foreach (ReadOnlySpan<char> span in new SpanSplitter(jsonPath.AsSpan(), '.'))
            {
                var property = span.ToString();
                splitPath.Add(property);
            }

            if (splitPath.Count > 2)
            {
                var newObject = new JsonObject
                {
                    [splitPath[^1]] = JsonValue.Create(value)
                };
                // Wrapping runs from the second-to-last segment down to index 1. Index 0 is left
                // for AddOrMerge, so an existing parent object is reused rather than replaced.
                for (var i = splitPath.Count - 2; i > 0; i--)
                {
                    newObject = new JsonObject { [splitPath[i]] = newObject };
                }
                // Merged into an object already under splitPath[0], so paths sharing a parent
                // accumulate.
                AddOrMerge(jsonObject, splitPath[0], newObject);
            }
            else
            {
                // With exactly two segments, no intermediate object is needed.
                var newObject = new JsonObject
                {
                    [splitPath[^1]] = JsonValue.Create(value)
                };
                AddOrMerge(jsonObject, splitPath[0], newObject);
            }
        }
        else
        {
            jsonObject.Add(jsonPath, JsonValue.Create(value));
        }
    }

    /// <summary>
    /// Adds node under name, merging its properties into an object already there; a name already
    /// holding a value (the same full path, or a value where an object is asked for) still throws.
    /// </summary>
    private static void AddOrMerge(JsonObject target, string name, JsonNode node)
    {
        if (target[name] is JsonObject existing && node is JsonObject incoming)
        {
            // ToList takes a snapshot because incoming changes inside the loop. Each child is
            // removed before it is re-added, because a JsonNode can have only one parent and
            // adding one that is still attached throws.
            foreach (var (key, child) in incoming.ToList())
            {
                incoming.Remove(key);
                AddOrMerge(existing, key, child!);
            }
            return;
        }

        // A missing name reads as null above, so the node is added here; if the name already
        // exists, Add throws.
        target.Add(name, node);
    }

    public static T? GetValue<T>(this JsonObject jsonObject, string jsonPath)
    {
        var (token, property) = jsonObject.SelectJsonNode(jsonPath);
        // Both values are null only when a path segment was missing, and then default(T) is
        // returned.
        if (token == null && property == null)
        {
            return default;
        }

        // A scalar comes back as its parent object plus its name, so the JsonObject arm looks it
        // up again before converting. An array is deserialized as a whole.
        return token switch
        {
            JsonObject j => j.TryGetPropertyValue(property!, out var value)
                ? value!.GetValue<T>()
                : default,
            JsonArray j => j.Deserialize<T>(),
            _ => token!.GetValue<T>()
        };
    }

    /// <summary>
    /// Returns (parent, name) for a JsonValue, (node, name) for anything else, and (null, null)
    /// when a segment is missing. The walk stops at the first value that is not an object, even if
    /// segments remain.
    /// </summary>
    private static (JsonNode?, string?) SelectJsonNode(this JsonObject jsonObject, string jsonPath)
    {
        if (jsonPath.Contains('.'))
        {
            var objectToSelectFrom = jsonObject;

            foreach (ReadOnlySpan<char> span in new SpanSplitter(jsonPath.AsSpan(), '.'))
            {
                var property = span.ToString();

                if (objectToSelectFrom.TryGetPropertyValue(property, out var value))
                {
                    if (value is not JsonObject valueAsObject)
                    {
                        return value switch
                        {
                            JsonValue => (value.Parent, property),
                            _ => (value, property)
                        };
                    }

                    objectToSelectFrom = valueAsObject;
                    continue;
                }

                return (null, null);
            }
        }

        if (jsonObject.TryGetPropertyValue(jsonPath, out var result))
        {
            return result switch
            {
                JsonValue => (result.Parent, jsonPath),
                _ => (result, jsonPath)
            };
        }

        return (null, null);
    }

    /// <summary>
    /// Yields slices of the input without allocating; it is a ref struct because it holds a span.
    /// </summary>
    private readonly ref struct SpanSplitter
    {
        private readonly ReadOnlySpan<char> _input;
        private readonly char _splitOn;

        public SpanSplitter(ReadOnlySpan<char> input, char splitOn)
        {
            _input = input;
            _splitOn = splitOn;
        }

        public Enumerator GetEnumerator()
        {
            return new Enumerator(_input, _splitOn);
        }

        public ref struct Enumerator
        {
            private readonly ReadOnlySpan<char> _input;
            private readonly char _splitOn;
            private int _propertyPosition;
            public ReadOnlySpan<char> Current { get; private set; }

            public Enumerator(ReadOnlySpan<char> input, char splitOn)
            {
                Current = default;
                _input = input;
                _splitOn = splitOn;
                _propertyPosition = 0;
            }

            public bool MoveNext()
            {
                // The loop runs to i == Length inclusive so the text after the last separator is
                // yielded, and moving the position past the end makes the next call return false.
                // "a.b" yields "a" and then "b", while "" yields one empty slice.
                for (var i = _propertyPosition; i <= _input.Length; ++i)
                {
                    if (i != _input.Length && _input[i] != _splitOn)
                    {
                        continue;
                    }

                    Current = _input.Slice(_propertyPosition, i - _propertyPosition);
                    _propertyPosition = i + 1;
                    return true;
                }

                return false;
            }
        }
    }
}
