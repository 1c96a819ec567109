/*
 * Holds one static flag visible across the assembly; it is false until assigned.
 */
namespace Dalrotix.Desktop.Core.Controllers
{
    internal class InProcessHandlerIChannelInfo
    {
        internal static bool _isRisky;
    }
}
