/*
 * Wraps the kernel32 power request functions. Create builds a reason context around the given text
 * and returns the new request as a PowerRequest safe handle. Set and Clear switch one request type
 * on or off for that handle. Close disposes the handle, and PowerRequest.ReleaseHandle then calls
 * CloseHandle. Each failing native call becomes a Win32Exception carrying the last Win32 error,
 * which the SetLastError = true imports make readable.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Dalrotix.Desktop.Core.Power;

/// <summary>
/// The kernel32 power request calls (PowerCreateRequest, PowerSetRequest, PowerClearRequest).
/// </summary>
internal sealed class Win32PowerRequestApi : IPowerRequestApi
{
    private const uint PowerRequestContextVersion = 0;
    /// <summary>
    /// This flag tells PowerCreateRequest that the context holds a plain reason string rather than
    /// a localized resource reference.
    /// </summary>
    private const uint PowerRequestContextSimpleString = 0x1;

    public PowerRequest Create(string reason)
    {
        var context = new ReasonContext
        {
            Version = PowerRequestContextVersion,
            Flags = PowerRequestContextSimpleString,
            SimpleReasonString = reason
        };

        var request = PowerCreateRequest(ref context);
        if (request.IsInvalid)
        {
            // The error code is read before Dispose, so nothing run during disposal can replace it
            // before it is reported.
            var error = Marshal.GetLastWin32Error();
            request.Dispose();
            throw new Win32Exception(error);
        }

        return request;
    }

    public void Set(PowerRequest request, PowerRequestType type)
    {
        if (!PowerSetRequest(request, type))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    public void Clear(PowerRequest request, PowerRequestType type)
    {
        if (!PowerClearRequest(request, type))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    public void Close(PowerRequest request) => request.Dispose();

    /// <summary>
    /// The sequential Unicode layout matches the native REASON_CONTEXT, with the reason passed as a
    /// pointer to a wide-character string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReasonContext
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string SimpleReasonString;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern PowerRequest PowerCreateRequest(ref ReasonContext context);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PowerSetRequest(PowerRequest powerRequest, PowerRequestType requestType);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PowerClearRequest(PowerRequest powerRequest, PowerRequestType requestType);

    /// <summary>
    /// This import is internal so that PowerRequest.ReleaseHandle can close the native handle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CloseHandle(IntPtr handle);
}
