/*
 * Records once, in the static constructor, whether the process runs on Windows, Linux or macOS.
 */
namespace Dalrotix.Core.Computer;

public sealed class PlatformInfo
{
    public static bool IsMacOs { get; set; }

    public static bool IsLinux { get; set; }

    public static bool IsWindows { get; set; }

    /// <summary>
    /// At most one flag becomes true. On any other OS all three stay false, and the public setters
    /// allow later overwrites.
    /// </summary>
    static PlatformInfo()
    {
        if ( OperatingSystem.IsWindows() )
        {
            IsWindows = true;
        }
        else if ( OperatingSystem.IsLinux() )
        {
            IsLinux = true;
        }
        else if ( OperatingSystem.IsMacOS() )
        {
            IsMacOs = true;
        }
    }
}
