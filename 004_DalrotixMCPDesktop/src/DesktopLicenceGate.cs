using Dalrotix.License.Abstractions;

namespace Dalrotix.MCP.Desktop;

/// <summary>
/// Decides whether the desktop's cached licence lets MCP tools and the relay session run: only a
/// valid licence or a valid trial does.
/// </summary>
public static class DesktopLicenceGate
{
    /// <summary>
    /// No status (nothing cached yet), a logged-out machine and every expired, past-due,
    /// payment-failed or ineligible status are not usable.
    /// </summary>
    public static bool IsLicenceUsable(UserMachineStatus? status) =>
        status is UserMachineStatus.LicenseValid or UserMachineStatus.TrialValid;

    /// <summary>
    /// Reads the status from the licence client's cached machine licence data; no client or no
    /// data is not usable.
    /// </summary>
    public static bool IsLicenceUsable(ILicenseClientContext? license) =>
        IsLicenceUsable(license?.UserMachineLicenseData?.UserMachineStatus);
}
