/*
 * Holds one static flag shared process-wide.
 */
using Dalrotix.Desktop.Core;

namespace Dalrotix.Desktop;

internal class DesktopDataDirectoryConfigurator
{
    /// <summary>
    /// Defaults to false until assigned.
    /// </summary>
    internal static bool IsConfigured;
}
