/*
 * Holds one static boolean shared by code across the assembly.
 */
namespace Dalrotix.Desktop.UI.Controls
{
    internal class SecureStringToBSTRExport
    {
        /// <summary>
        /// Defaults to false until some code sets it.
        /// </summary>
        internal static bool Flag;
    }
}
