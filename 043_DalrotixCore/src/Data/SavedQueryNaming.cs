namespace Dalrotix.Core.Data;

/// <summary>
/// The names a SavedQuery has.
/// </summary>
public static class SavedQueryNaming
{
    /// <summary>
    /// The cache key for a saved-query class: its own class name with the first character lowercased.
    /// </summary>
    public static string KeyFor(Type type)
    {
        var name = type.Name;
        // Throws on an empty name; type names are never empty. Example: type "PageTitles" gives
        // "pageTitles".
        return $"{char.ToLower(name[0])}{name.AsSpan(1)}";
    }

    /// <summary>
    /// Strips any namespace or nesting prefix from a query name and lowercases the first character
    /// of what remains.
    /// </summary>
    public static string NormaliseKey(string queryName)
    {
        if (string.IsNullOrEmpty(queryName))
        {
            return queryName;
        }

        // Locate where the actual class name begins
        var span = queryName.AsSpan();
        var lastClassLength = -1;
        for (var i = span.Length - 1; i >= 0; i--)
        {
            var c = span[i];
            if (c == '+' || c == '.')
            {
                lastClassLength = i;
                break;
            }
        }

        var classSpan = lastClassLength < 0 ? span : span[(lastClassLength + 1)..];
        // A name ending in '.' or '+' leaves an empty remainder and throws here.
        return $"{char.ToLower(classSpan[0])}{classSpan[1..]}";
    }
}
