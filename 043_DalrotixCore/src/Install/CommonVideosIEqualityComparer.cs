/*
 * Holds one process-wide boolean flag, kept as static state on a class.
 */
namespace Dalrotix.Core.Install;

internal class CommonVideosIEqualityComparer
{
    /// <summary>
    /// Defaults to false until some code in the assembly sets it.
    /// </summary>
    internal static bool enabled;
}
