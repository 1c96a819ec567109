/*
 * Defines the contract the IP address middleware calls to decide whether a remote address may go
 * on.
 */
using System.Net;

namespace Dalrotix.Common.Api.Authentication.IpAddresses;

public interface IIpAddressAuthenticationService
{
    public bool IsAllowed(IPAddress? ipAddress);
}
