/*
 * Holds one static flag, visible within the assembly and initially false.
 */
namespace Dalrotix.Core
{
    internal class RegisterObjectBoundsemaphoreLockTask
    {
        internal static bool IsRegistered;
    }
}
