using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Dalrotix.Common.Hashing;

namespace Dalrotix.Common.Extensions;

/// <summary>
/// Text, number and URL helpers used across the crawler. Numbers are parsed with the invariant
/// culture; text that is no number reads as 0.
/// </summary>
public static partial class StringExtensions
{
    public static bool IsNullOrEmpty([NotNullWhen(false)] this string? value) => string.IsNullOrEmpty(value);

    public static bool IsNotNullOrEmpty([NotNullWhen(true)] this string? value) => !string.IsNullOrEmpty(value);

    public static bool IsNullOrWhiteSpace([NotNullWhen(false)] this string? value) => string.IsNullOrWhiteSpace(value);

    public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IEnumerable<T>? items) => items is null || !items.Any();

    public static bool IsNotNullOrEmpty<T>([NotNullWhen(true)] this IEnumerable<T>? items) => items is not null && items.Any();

    public static int ToInt(this string? value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;

    public static long ToLong(this string? value) => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;

    public static decimal ToDecimal(this string? value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number) ? number : 0;

    /// <summary>True for "true", "1", "yes" and "on" (any case).</summary>
    public static bool ToBool(this string? value)
    {
        return value?.Trim().ToLowerInvariant() is "true" or "1" or "yes" or "on";
    }

    public static decimal ToInvariantCultureDecimal(this string? value) => value.ToDecimal();

    /// <summary>Whitespace runs become one space and the ends are trimmed.</summary>
    public static string FilterWhiteSpaces(this string? value) => value.ConvertWhitespaceToSpaces().Trim();

    /// <summary>Keeps letters, digits, spaces, '-', '_' and '.'; drops every other character.</summary>
    public static string RemoveSpecialCharacters(this string? value)
    {
        return string.IsNullOrEmpty(value) ? string.Empty : new string(value.Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '.').ToArray());
    }

    /// <summary>Seconds since 1970-01-01 UTC.</summary>
    public static long ToEpochTime(this DateTime value) => new DateTimeOffset(value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value).ToUnixTimeSeconds();

    /// <summary>The UTC time the given seconds since 1970-01-01 UTC stand for.</summary>
    public static DateTime ToDateTimeFromEpoch(this double seconds) => DateTime.UnixEpoch.AddSeconds(seconds);

    public static DateTime ToDateTimeFromEpoch(this long seconds) => DateTime.UnixEpoch.AddSeconds(seconds);

    public static string ToYesOrNoString(this bool value) => value ? "Yes" : "No";

    public static string ToYesOrNoString(this bool? value) => value == true ? "Yes" : "No";

    /// <summary>"IsRelNofollow" becomes "Is Rel Nofollow"; runs of capitals stay together ("HTMLPage" becomes "HTML Page").</summary>
    public static string SplitCamelCase(this string value)
    {
        return string.IsNullOrEmpty(value) ? value : CamelCaseBoundary().Replace(value, " ");
    }

    /// <summary>Each run of whitespace (tabs, line breaks, non-breaking spaces) becomes one space.</summary>
    public static string ConvertWhitespaceToSpaces(this string? value)
    {
        return string.IsNullOrEmpty(value) ? string.Empty : WhitespaceRun().Replace(value, " ");
    }

    public static string ConvertWhiteSpaceToSpaces(this string? value) => ConvertWhitespaceToSpaces(value);

    /// <summary>The 64-bit StringHasher hash of the text (0 for null or empty), as stored for URLs and titles.</summary>
    public static long GetInt64HashCode(this string? value) => StringHasher.Hash(value);

    /// <summary>The absolute URL of the URI.</summary>
    public static string ToFullUrl(this Uri uri) => uri.IsAbsoluteUri ? uri.AbsoluteUri : uri.OriginalString;

    /// <summary>Creates the directory (and its parents) when it does not exist yet.</summary>
    public static void EnsureDirectoryExists(this string path)
    {
        if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }

    [GeneratedRegex(@"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])")]
    private static partial Regex CamelCaseBoundary();

    [GeneratedRegex(@"[\s\u00A0]+")]
    private static partial Regex WhitespaceRun();
}

public static class HttpStatusCodeExtensions
{
    /// <summary>2xx.</summary>
    public static bool IsOk(this HttpStatusCode statusCode) => (int)statusCode is >= 200 and <= 299;

    public static bool IsOk(this HttpStatusCode? statusCode) => statusCode.HasValue && statusCode.Value.IsOk();

    public static bool IsOk(this int statusCode) => statusCode is >= 200 and <= 299;
}

public static class StringBuilderExtensions
{
    /// <summary>Removes a trailing comma (after any trailing whitespace), as left by list building.</summary>
    public static StringBuilder TrimComma(this StringBuilder builder)
    {
        var end = builder.Length;
        while (end > 0 && char.IsWhiteSpace(builder[end - 1]))
        {
            end--;
        }

        if (end > 0 && builder[end - 1] == ',')
        {
            builder.Length = end - 1;
        }

        return builder;
    }

    /// <summary>Removes a trailing '&amp;', as left by query building.</summary>
    public static StringBuilder TrimAmpersand(this StringBuilder builder)
    {
        if (builder.Length > 0 && builder[^1] == '&')
        {
            builder.Length--;
        }

        return builder;
    }

    /// <summary>
    /// Removes a trailing " AND " connector (and the whitespace around it) from built SQL; with
    /// keepTrailingSpace one space is left so the next clause can be appended directly (none when nothing is
    /// left, so built SQL with no condition stays empty).
    /// </summary>
    public static StringBuilder TrimAndWithSpaces(this StringBuilder builder, bool keepTrailingSpace)
    {
        var end = builder.Length;
        while (end > 0 && char.IsWhiteSpace(builder[end - 1]))
        {
            end--;
        }

        if (end >= 3 && string.Equals(builder.ToString(end - 3, 3), "AND", StringComparison.OrdinalIgnoreCase)
            && (end == 3 || char.IsWhiteSpace(builder[end - 4])))
        {
            end -= 3;
            while (end > 0 && char.IsWhiteSpace(builder[end - 1]))
            {
                end--;
            }
        }

        builder.Length = end;
        if (keepTrailingSpace && end > 0)
        {
            builder.Append(' ');
        }

        return builder;
    }

    /// <summary>Lower-cases the builder's text in place (invariant culture).</summary>
    public static StringBuilder ToLower(this StringBuilder builder)
    {
        for (var i = 0; i < builder.Length; i++)
        {
            builder[i] = char.ToLowerInvariant(builder[i]);
        }

        return builder;
    }

    /// <summary>Gives a builder taken from ObjectPools.StringBuilderPool back to the pool.</summary>
    public static void Return(this StringBuilder builder) => Dalrotix.Core.ObjectPools.StringBuilderPool.Return(builder);
}
