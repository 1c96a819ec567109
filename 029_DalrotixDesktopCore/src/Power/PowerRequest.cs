using Microsoft.Win32.SafeHandles;

namespace Dalrotix.Desktop.Core.Power;

/// <summary>
/// A Windows power request handle; disposing it closes the handle.
/// </summary>
internal sealed class PowerRequest : SafeHandleZeroOrMinusOneIsInvalid
{
    public PowerRequest()
        : base(true)
    {
    }

    protected override bool ReleaseHandle() => Win32PowerRequestApi.CloseHandle(handle);
}
