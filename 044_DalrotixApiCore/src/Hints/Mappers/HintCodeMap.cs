namespace Dalrotix.Api.Core.Hints.Mappers;

/// <summary>
///     Maps built-in hint ids to stable API codes.
/// </summary>
public static class HintCodeMap
{
    /// <summary>
    ///     Converts a built-in hint id to its API code.
    /// </summary>
    public static string ToApi(string id)
    {
        // This only delegates, so API codes match the core HintCode mapping exactly.
        return Dalrotix.Core.Hints.HintCode.ToApi(id);
    }

    /// <summary>
    ///     Returns <c>true</c> when the wire form of <paramref name="id" /> equals <paramref name="code" />.
    /// </summary>
    public static bool Matches(string id, string code)
    {
        // Ordinal comparison means code case must match the wire form exactly.
        return string.Equals(ToApi(id), code, StringComparison.Ordinal);
    }
}
