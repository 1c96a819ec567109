/*
 * Holds one shared on/off switch, false until code sets it.
 */
namespace Dalrotix.Desktop.Helpers
{
    internal class GlobalFlags
    {
        /// <summary>
        /// Static, so one value is shared across the whole assembly.
        /// </summary>
        internal static bool Enabled = false;
    }
}
