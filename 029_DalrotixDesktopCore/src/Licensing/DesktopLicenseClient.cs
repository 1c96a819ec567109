using System.Collections.Generic;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Account;
using Dalrotix.License.Abstractions.Newsletter;
using Dalrotix.License.Abstractions.Server;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.Licensing;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Desktop.Core.Licensing;

/// <summary>
/// The desktop's client of the licensing API. The server edition's operations (server sign-in,
/// cloud configuration, server users and keys) have no desktop counterpart and are refused.
/// </summary>
public sealed class DesktopLicenseClient : BaseLicenseClient
{
    public DesktopLicenseClient(LicenseCheckerOptions options)
        : base(options)
    {
    }

    /// <summary>This machine's fingerprint, as the licensing API knows it.</summary>
    public override string GenerateMachineId()
    {
        if (OperatingSystem.IsWindows())
        {
            return WindowsFingerPrint.Id();
        }

        return OperatingSystem.IsMacOS() ? MacFingerPrint.Id() : LinuxFingerPrint.Id();
    }

    public override AccountLoginResponse ServerLogin(ServerLoginRequestModel accountLoginRequest)
        => throw ServerEditionOnly(nameof(ServerLogin));

    public override ServerSetupConfig GetCloudConfiguration(ServerMachineRequest serverMachineRequest)
        => throw ServerEditionOnly(nameof(GetCloudConfiguration));

    public override bool SendServerKey(SendServerKeyRequest request)
        => throw ServerEditionOnly(nameof(SendServerKey));

    public override bool SendServerInvite(SendServerKeyRequest request)
        => throw ServerEditionOnly(nameof(SendServerInvite));

    public override AddServerUserResult AddServerUser(AddServerUserRequest request)
        => AddServerUserResult.Refused("Server users are part of the server edition, not the desktop.");

    public override List<ServerUser> DeleteServerUser(DeleteServerUserRequest request)
        => throw ServerEditionOnly(nameof(DeleteServerUser));

    /// <summary>
    /// The desktop keeps its licence in the saved settings, and DesktopLicenseClientContext builds it from
    /// there; the client itself holds none.
    /// </summary>
    public override SubscriptionLicense GetSubscriptionLicense()
        => throw new NotSupportedException("The desktop's licence comes from DesktopLicenseClientContext.GetSubscriptionLicense.");

    public override List<ServerUser> FetchServerUsers(ServerUsersRequest request)
        => throw ServerEditionOnly(nameof(FetchServerUsers));

    private static NotSupportedException ServerEditionOnly(string operation)
        => new($"{operation} belongs to the server edition; the desktop licence client does not offer it.");
}
