/*
 * Holds a single static flag shared across the whole process.
 */
namespace Dalrotix.Desktop.CommonApplication.Context;

internal class InternalFlags
{
    /// <summary>
    /// Defaults to false until assigned.
    /// </summary>
    internal static bool Enabled;

}
