/*
 * Extension helpers over System.Text.Json that fall back to the shared camel-case options when no
 * options are passed. Before text is deserialized, every Unicode minus sign U+2212 is replaced
 * with an ASCII hyphen. HasScandiMinus caches whether the current culture's negative sign differs
 * from "-". Other helpers guess a document's naming style from its first informative property
 * name, and rewrite year-1 dates whose positive offset would place them before year 1 in UTC.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Json;

public static partial class JsonHelper
{
    /// <summary>
    /// Null means not yet computed; HasScandiMinus fills it, and ResetHasScandiMinus clears it so
    /// the next read checks the current culture again.
    /// </summary>
    private static bool? _hasScandiMinus;

    /// <summary>
    /// Matches year-1 midnight with a positive offset such as +02:00; minutes must be 00–59, and
    /// negative offsets never match.
    /// </summary>
    [GeneratedRegex("0001-01-01T00:00:00\\+([0-9]{2}):([0-5][0-9])")]
    private static partial Regex RegexToMatchPotentiallyInvalidMinimumDates();

    public static bool HasScandiMinus
    {
        get
        {
            _hasScandiMinus ??= HasFunnyMinusSign();
            return _hasScandiMinus.Value;
        }
    }

    public static void ResetHasScandiMinus()
    {
        _hasScandiMinus = null;
    }

    /// <summary>
    /// Because the parameter is typed as object, the runtime type's properties are written;
    /// ToJson&lt;T&gt; writes only those of the static type T.
    /// </summary>
    public static string Serialize(this object data, JsonSerializerOptions? options = null)
    {
        return JsonSerializer.Serialize(data, options ?? DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions);
    }

    public static T? Deserialize<T>(this string data, JsonSerializerOptions? options = null)
    {
        return Deserialize<T>(data.AsMemory(), options ?? DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions);
    }

    public static T? Deserialize<T>(this ReadOnlyMemory<char> data, JsonSerializerOptions? options = null)
    {
        JsonSerializerOptions jsonSerializerOptions = options ?? DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions;
        // Every U+2212 is replaced, including inside string values, so "−5" parses as -5; this
        // path allocates a string, while the other path reads the span directly.
        if (data.Span.IndexOf('−') >= 0)
        {
            return JsonSerializer.Deserialize<T>(data.ToString().Replace('−', '-'), jsonSerializerOptions);
        }
        return JsonSerializer.Deserialize<T>(data.Span, jsonSerializerOptions);
    }

    public static T? Deserialize<T>(Stream data, JsonSerializerOptions? options = null)
    {
        JsonSerializerOptions jsonSerializerOptions = options ?? DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions;
        return JsonSerializer.Deserialize<T>(data, jsonSerializerOptions);
    }

    private static bool HasFunnyMinusSign()
    {
        // True when the culture built from the current culture's name has a NegativeSign other
        // than "-", such as U+2212.
        return !CultureInfo.CreateSpecificCulture(CultureInfo.CurrentCulture.Name).NumberFormat.NegativeSign.Equals("-", StringComparison.OrdinalIgnoreCase);
    }

    public static JsonPropertyCasing GetJsonDocumentPropertyCasing(this ReadOnlyMemory<char> serializedJsonDocument)
    {
        JsonReaderOptions jsonReaderOptions = new JsonReaderOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        };
        ReadOnlySpan<char> readOnlySpan = serializedJsonDocument.Span;
        int byteCount = Encoding.UTF8.GetByteCount(readOnlySpan);
        // The rented array can be longer than requested, so each use is sliced to byteCount.
        byte[] array = ArrayPool<byte>.Shared.Rent(byteCount);
        try
        {
            int bytes = Encoding.UTF8.GetBytes(readOnlySpan, array.AsSpan(0, byteCount));
            var reader = new Utf8JsonReader(array.AsSpan(0, bytes), jsonReaderOptions);
            // Returns the casing of the first property name that compares above Unknown; names
            // like "id" are skipped. Malformed JSON makes the reader throw JsonException, and
            // finally still returns the buffer.
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    JsonPropertyCasing jsonPropertyCasing = GetJsonPropertyCasing(reader.GetString().AsMemory());
                    if (jsonPropertyCasing > JsonPropertyCasing.Unknown)
                    {
                        return jsonPropertyCasing;
                    }
                }
            }
            return JsonPropertyCasing.Unknown;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(array);
        }
    }

    /// <summary>
    /// Precedence is underscore, then hyphen, then capitals: "user_Id" gives SnakeCase, "user-id"
    /// KebabCase, "UserId" PascalCase, "userId" CamelCase, and "id" or "" Unknown.
    /// </summary>
    public static JsonPropertyCasing GetJsonPropertyCasing(ReadOnlyMemory<char> propertyName)
    {
        if (propertyName.Length == 0)
        {
            return JsonPropertyCasing.Unknown;
        }
        bool flag = false;
        bool flag2 = false;
        bool flag3 = false;
        int i = 0;
        for (int length = propertyName.Length; i < length; i++)
        {
            char c = propertyName.Span[i];
            if (c == '_')
            {
                flag = true;
                continue;
            }
            if (c == '-')
            {
                flag2 = true;
                continue;
            }
            if (char.IsUpper(c))
            {
                flag3 = true;
            }
        }
        if (flag)
        {
            return JsonPropertyCasing.SnakeCase;
        }
        if (flag2)
        {
            return JsonPropertyCasing.KebabCase;
        }
        if (flag3)
        {
            // Any capital letter counts, so the all-caps name "ID" is PascalCase because its first
            // character is upper case.
            if (char.IsUpper(propertyName.Span[0]))
            {
                return JsonPropertyCasing.PascalCase;
            }
            return JsonPropertyCasing.CamelCase;
        }
        return JsonPropertyCasing.Unknown;
    }

    public static bool SerializationIsPossiblyPascalCased(int versionMajor, int versionMinor)
    {
        // True only below 8.6: (7, 9) and (8, 5) give true, while (8, 6) and (9, 0) give false.
        if (versionMajor >= 8)
        {
            if (versionMajor == 8)
            {
                return versionMinor < 6;
            }
            return false;
        }
        return true;
    }

    public static string ReplaceInvalidMinimumDate(string json)
    {
        // A +00:00 offset keeps the value at DateTimeOffset.MinValue, whereas a positive offset
        // would put the UTC instant before it and parsing would throw; for example
        // "0001-01-01T00:00:00+05:30" becomes "0001-01-01T00:00:00+00:00".
        return RegexToMatchPotentiallyInvalidMinimumDates().Replace(json, "0001-01-01T00:00:00+00:00");
    }

    public static bool ContainsPotentiallyInvalidMinimumDate(string json)
    {
        // An ordinal prefix scan that is cheaper than the regex; it can return true for text the
        // regex leaves unchanged, such as "+5" without minutes.
        return json.AsSpan().IndexOf("0001-01-01T00:00:00+".AsSpan()) > -1;
    }

    public static T? ToObject<T>(this JsonElement element, JsonSerializerOptions? options = null)
    {
        return JsonSerializer.Deserialize<T>(element, options ?? DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions);
    }

    public static object? ToObject(this JsonElement element, Type type, JsonSerializerOptions? options = null)
    {
        return JsonSerializer.Deserialize(element, type, options ?? DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions);
    }

    public static string ToJson<T>(this T value, JsonSerializerOptions? options = null)
    {
        return JsonSerializer.Serialize(value, options ?? DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions);
    }

    public static T? ToObject<T>(this JsonDocument document, JsonSerializerOptions? options = null)
    {
        if (document == null)
        {
            // The extension can be called on a null reference, so the null check is explicit.
            throw new ArgumentNullException("document");
        }
        return document.RootElement.ToObject<T>(options ?? DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions);
    }
}
