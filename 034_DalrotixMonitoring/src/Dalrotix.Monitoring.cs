/*
 * Holds one static boolean flag, visible only inside this assembly.
 */
namespace Dalrotix.Monitoring;

internal class CompatibleComparerInnerException
{
    /// <summary>
    /// Starts false until assigned, with one value shared by all callers.
    /// </summary>
    internal static bool Enabled;
}
