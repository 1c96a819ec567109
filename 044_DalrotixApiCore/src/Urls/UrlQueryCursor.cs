using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrotix.Api.Abstractions.V1.Urls.Requests;

namespace Dalrotix.Api.Core.Urls;

/// <summary>
/// Opaque cursor encoding for the per-URL profile query. Stamps a hash over
/// (filter, sort, columns) so a cursor can be checked against the request it is reused with.
/// </summary>
public static class UrlQueryCursor
{
    /// <summary>
    /// SHA-256 over the canonical-JSON shape of the resolved request. The filter is serialised
    /// in the request body shape (not the internal Rule shape).
    /// </summary>
    public static string ComputeHash(
        FilterRule? filter,
        IReadOnlyList<SortField> resolvedSort,
        IReadOnlyList<string> resolvedColumns)
    {
        // Sort and column order are part of the hash. The same columns listed in a different order
        // give a different hash, so the cursor no longer matches.
        JsonObject canonical = new()
        {
            ["filter"] = filter is null ? null : SerializeFilter(filter),
            ["sort"] = new JsonArray(resolvedSort.Select(s => (JsonNode)new JsonObject
            {
                ["field"] = s.Field,
                ["order"] = s.Order,
            }).ToArray()),
            ["columns"] = new JsonArray(resolvedColumns.Select(c => (JsonNode)JsonValue.Create(c)).ToArray()),
        };

        // Member order is fixed by the literal insertion order above and in SerializeFilter.
        string json = canonical.ToJsonString();
        byte[] raw = SHA256.HashData(Encoding.UTF8.GetBytes(json));
        // Produces 64 lowercase hex characters, which Encode embeds verbatim in the cursor.
        return Convert.ToHexStringLower(raw);
    }

    /// <summary>URL-safe base64 of <c>{"p":N,"h":"&lt;hash&gt;"}</c>. Page-based.</summary>
    public static string Encode(int page, string queryHash)
    {
        string json = new JsonObject
        {
            ["p"] = page,
            ["h"] = queryHash,
        }.ToJsonString();
        return ToBase64Url(Encoding.UTF8.GetBytes(json));
    }

    public static UrlQueryCursorState Decode(string cursor)
    {
        try
        {
            byte[] raw = FromBase64Url(cursor);
            JsonNode? parsed = JsonNode.Parse(raw);

            // GetValue<int> throws on a non-integer or out-of-range p; the general catch below
            // turns that into InvalidCursorException.
            int? page = parsed?["p"]?.GetValue<int>();
            if (page is null)
            {
                throw new InvalidCursorException();
            }

            string? hash = parsed?["h"]?.GetValue<string>();
            if (hash is null)
            {
                throw new InvalidCursorException();
            }

            // Pages are 1-indexed, so a page of 0 or below is rejected.
            if (page < 1)
            {
                throw new InvalidCursorException();
            }

            return new UrlQueryCursorState(Page: page.Value, QueryHash: hash);
        }
        catch (InvalidCursorException)
        {
            // Rethrow unchanged so the catch-all below does not wrap it a second time.
            throw;
        }
        catch (Exception)
        {
            // Bad base64, invalid JSON and wrongly typed fields all surface as this one exception.
            throw new InvalidCursorException();
        }
    }

    /// <summary>
    /// Serialise the (recursive) FilterRule into a canonical JsonNode. The <c>value</c> field
    /// is normalised to its string form.
    /// </summary>
    private static JsonNode SerializeFilter(FilterRule rule)
    {
        JsonObject obj = new();
        // Keys are added only when present, always in this fixed order, so the same filter always
        // yields the same JSON text.
        if (rule.Condition is not null)
        {
            obj["condition"] = rule.Condition;
        }

        if (rule.Rules is not null && rule.Rules.Count > 0)
        {
            obj["rules"] = new JsonArray(rule.Rules.Select(SerializeFilter).ToArray());
        }

        if (rule.Field is not null)
        {
            obj["field"] = rule.Field;
        }

        if (rule.Operator is not null)
        {
            obj["operator"] = rule.Operator;
        }

        // "value" is always written, so an absent value and an explicit null hash the same.
        if (rule.Value is null)
        {
            obj["value"] = null;
        }
        else
        {
            // Only the ToString() form is hashed, so values with equal string forms produce the
            // same hash.
            obj["value"] = JsonValue.Create(rule.Value.ToString());
        }

        return obj;
    }

    private static string ToBase64Url(byte[] bytes)
    {
        string b64 = Convert.ToBase64String(bytes);
        // Strips '=' padding and maps '+' and '/' to '-' and '_' so the token can go into a URL
        // without escaping.
        return b64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static byte[] FromBase64Url(string value)
    {
        string padded = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding that ToBase64Url stripped. A remainder of 1 is left as is, and
        // FromBase64String throws on it.
        padded = (padded.Length % 4) switch
        {
            2 => padded + "==",
            3 => padded + "=",
            _ => padded,
        };
        return Convert.FromBase64String(padded);
    }
}

/// <summary>Decoded cursor; <see cref="Page"/> is 1-indexed, <see cref="QueryHash"/> is the canonical request hash.</summary>
public sealed record UrlQueryCursorState(int Page, string QueryHash);
