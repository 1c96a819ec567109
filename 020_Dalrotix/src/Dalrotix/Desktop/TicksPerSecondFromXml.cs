/*
 * Holds one process-wide switch that other code can read or set.
 */
namespace Dalrotix.Desktop
{
    class TicksPerSecondFromXml
    {
        /// <summary>
        /// Static and uninitialized, so it starts false.
        /// </summary>
        internal static bool Enabled;
    }
}
