using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Common.Hashing;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

/// <summary>
/// Default <see cref="IRelayHostProvider"/>. Computes the per-machine relay endpoint host
/// from the FNV-1a hash of the machine ID supplied by <see cref="IMachineIdProvider"/>.
/// </summary>
public sealed class SettingsRelayHostProvider : IRelayHostProvider
{
    private const string RelayDomainSuffix = ".mcp.relay.example";

    private readonly IMachineIdProvider _machineIdProvider;

    public SettingsRelayHostProvider(IMachineIdProvider machineIdProvider)
    {
        ArgumentNullException.ThrowIfNull(machineIdProvider);
        _machineIdProvider = machineIdProvider;
    }

    public string? GetPerMachineHost()
    {
        var machineId = _machineIdProvider.GetMachineId();
        // Null or empty machine ID yields no host at all, so callers must handle null.
        if (string.IsNullOrEmpty(machineId)) return null;
        // Lower-casing keeps the host stable whatever case the hex comes back in, since DNS treats
        // names case-insensitively and the relay host should match exactly.
        return Fnv1AHasher.HashHex(machineId).ToLowerInvariant() + RelayDomainSuffix;
    }
}
