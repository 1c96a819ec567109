/*
 * Holds one static boolean shared across the assembly, with no behaviour of its own.
 */
namespace Dalrotix.Desktop.Jobs.Dalrotix;

internal class ErrorCallbackSEHException
{
    /// <summary>
    /// Defaults to false until some code assigns it.
    /// </summary>
    internal static bool cv;

}
