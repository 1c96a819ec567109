using System.Runtime.InteropServices;

namespace Dalrotix.Core.Computer;

public static class OSProvider
{
    /// <summary>
    /// The operating system name and version as the runtime reports it, e.g. "Microsoft Windows 10.0.19045".
    /// </summary>
    public static string GetOSInformation()
    {
        return RuntimeInformation.OSDescription;
    }
}
