/*
 * Declares an internal class that holds one static boolean flag.
 */
namespace DalrotixBeta.Core
{
    internal class AddAssemblyNextChannelSink
    {
        /// <summary>
        /// It is shared by all callers and starts as false.
        /// </summary>
        internal static bool mks;
    }
}
