/*
 * Stops requests from addresses that the injected service rejects. Requests to the root path go
 * through without a check. A rejected request ends the pipeline without calling the next delegate.
 */
using Microsoft.AspNetCore.Http;


namespace Dalrotix.Common.Api.Authentication.IpAddresses;

public class IpAddressAuthenticationMiddleware(RequestDelegate next,
    IIpAddressAuthenticationService addressAuthenticationService)
{
    private readonly RequestDelegate _next = next;
    private readonly IIpAddressAuthenticationService _addressAuthenticationService = addressAuthenticationService;

    public async Task Invoke(HttpContext context)
    {
        // don't apply authentication to healthcheck endpoints
        if (context.Request.Path.Value != "/")
        {
            var ipAddress = context.Connection.RemoteIpAddress;
            if (!_addressAuthenticationService.IsAllowed(ipAddress))
            {
                // use 200 response so clients don't retry when they can't connect
                context.Response.StatusCode = 200;
                return;
            }
        }

        await _next.Invoke(context);
    }
}
