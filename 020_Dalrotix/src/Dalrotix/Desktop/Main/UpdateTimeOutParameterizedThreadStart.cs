/*
 * Holds one static flag that code anywhere in the assembly can read or set.
 */
namespace Dalrotix.Desktop.Main
{
    internal class UpdateTimeOutParameterizedThreadStart
    {
        /// <summary>
        /// Starts as false, since static bool fields default to false until assigned.
        /// </summary>
        internal static bool Enabled;
    }
}
