/*
 * Holds one internal static flag, false by default until assigned.
 */
namespace Dalrotix.Core
{
    internal class CurrentDomainTextWriter
    {
        internal static bool IsEnabled;
    }
}
