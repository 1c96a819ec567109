/*
 * Holds one static switch, visible across the whole assembly.
 */
namespace Dalrotix.Core.StaticAnalysis;

internal class EndScopesetChangeAccessControl
{
    /// <summary>
    /// Starts false, since static bool fields default to false.
    /// </summary>
    internal static bool Enabled;
}
