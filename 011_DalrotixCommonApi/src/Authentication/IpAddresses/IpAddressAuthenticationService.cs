using Microsoft.Extensions.Configuration;

using System.Net;

namespace Dalrotix.Common.Api.Authentication.IpAddresses;

public class IpAddressAuthenticationService : IIpAddressAuthenticationService
{
    private readonly List<string> _allowedIpAddresses;

    public IpAddressAuthenticationService(IConfiguration configuration)
    {
        var requestedIpAddresses = configuration.GetValue<string>("AllowedIpAddresses");

        _allowedIpAddresses = [];
        _allowedIpAddresses.Add(IPAddress.Loopback.ToString());
        _allowedIpAddresses.Add(IPAddress.IPv6Loopback.ToString());

        if (!string.IsNullOrEmpty(requestedIpAddresses))
        {
            _allowedIpAddresses.AddRange(requestedIpAddresses.Split(',', StringSplitOptions.RemoveEmptyEntries));
        }
    }

    /// <summary>
    /// This is an exact string match, so a null address never matches.
    /// </summary>
    public bool IsAllowed(IPAddress? ipAddress) => _allowedIpAddresses.Contains(ipAddress?.ToString());
}
