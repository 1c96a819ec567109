namespace Dalrotix.Common.Strings;

/// <summary>
/// The one place new UUIDs are made for stored rows.
/// </summary>
public static class UuidFactory
{
    /// <summary>
    /// A new random UUID as 32 lower-case hex digits without hyphens.
    /// </summary>
    public static string NewNoHyphens() => Guid.NewGuid().ToString("N");
}
