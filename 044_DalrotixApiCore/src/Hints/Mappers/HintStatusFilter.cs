namespace Dalrotix.Api.Core.Hints.Mappers;

/// <summary>
///     The API status filter for hint listing, and the predicate it encodes for an affected-URL count.
/// </summary>
/// <remarks>
///     "passed" means zero affected URLs, and "triggered" means one or more.
/// </remarks>
public static class HintStatusFilter
{
    /// <summary>The hint fired.</summary>
    public const string Triggered = "triggered";

    /// <summary>No status predicate.</summary>
    public const string All = "all";

    /// <summary>The hint did not fire.</summary>
    public const string Passed = "passed";

    /// <summary>
    ///     Accepted <c>status</c> filter values.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedValues = new HashSet<string>(StringComparer.Ordinal)
    {
        Triggered,
        All,
        Passed
    };

    /// <summary>
    ///     Returns <c>true</c> when a hint with <paramref name="affectedUrls" /> affected URLs satisfies
    ///     the requested <paramref name="status" />.
    /// </summary>
    public static bool Includes(string status, int affectedUrls)
    {
        // Any other status, including "all", includes every hint. The validator restricts status
        // to the three allowed values.
        var included = status switch
        {
            Triggered => affectedUrls > 0,
            Passed => affectedUrls == 0,
            _ => true
        };
        return included;
    }
}
