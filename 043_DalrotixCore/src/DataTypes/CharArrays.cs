namespace Dalrotix.Core.DataTypes;

/// <summary>
/// Shared separator arrays for string splitting, so callers do not allocate one per call.
/// </summary>
public static class CharArrays
{
    public static readonly char[] Space = [' '];
}
