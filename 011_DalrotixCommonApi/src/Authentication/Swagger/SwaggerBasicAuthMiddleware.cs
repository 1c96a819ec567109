/*
 * Protects the Swagger path with HTTP Basic credentials from the Swagger:UserName and
 * Swagger:Password settings. Requests outside /swagger, and any request from a loopback address,
 * go straight through. Other Swagger requests need a Basic header that decodes to the exact
 * configured pair; any other request gets a 401 with a Basic challenge, and the pipeline stops.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

using System;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Dalrotix.Common.Api.Authentication.Swagger;

internal sealed class SwaggerBasicAuthMiddleware
{
    private readonly RequestDelegate _next;
    private readonly string _userName;
    private readonly string _password;
    private readonly List<string> _loopbackIpAddresses;

    public SwaggerBasicAuthMiddleware(RequestDelegate next, IConfiguration configuration)
    {
        _next = next;
        _userName = configuration.GetValue<string>("Swagger:UserName");
        _password = configuration.GetValue<string>("Swagger:Password");
        _loopbackIpAddresses = [];
        _loopbackIpAddresses.Add(IPAddress.Loopback.ToString());
        _loopbackIpAddresses.Add(IPAddress.IPv6Loopback.ToString());
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var ipAddress = context.Connection.RemoteIpAddress;

        // StartsWithSegments matches whole segments, so /swagger/index.html is checked but
        // /swaggerfoo is not.
        if (!context.Request.Path.StartsWithSegments("/swagger") ||
            _loopbackIpAddresses.Contains(ipAddress?.ToString()))
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        // Missing settings only matter for a non-loopback Swagger request, and that request fails
        // with an exception rather than a 401.
        if (string.IsNullOrEmpty(_userName) || string.IsNullOrEmpty(_password))
        {
            throw new ApplicationException("SwaggerBasicAuth Credentials are missing from appsettings.json.");
        }

        // read authorization header
        var authHeader = (string?)context.Request.Headers.Authorization;
        if (authHeader != null && authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            var authenticationHeaderValue = AuthenticationHeaderValue.Parse(authHeader);

            if (authenticationHeaderValue.Parameter != null)
            {
                // decode
                var encodedBytes = Convert.FromBase64String(authenticationHeaderValue.Parameter);
                // The decoded text is split at every colon, so for "admin:pa:ss" the password
                // taken is "pa" and the check fails.
                var credentials = Encoding.UTF8.GetString(encodedBytes).Split(':');
                var username = credentials[0];
                var password = credentials[1];

                // check if login is correct
                if (username.Equals(_userName, StringComparison.Ordinal) &&
                    password.Equals(_password, StringComparison.Ordinal))
                {
                    await _next.Invoke(context).ConfigureAwait(false);
                    return;
                }
            }
        }

        // Return authentication type (causes browser to show login dialog)
        context.Response.Headers.WWWAuthenticate = "Basic";

        // Return unauthorized
        context.Response.StatusCode = 401;
    }
}

public static class SwaggerBasicAuthMiddlewareExtensions
{
    /// <summary>
    /// Adds the middleware and passes the given configuration to its constructor; it guards only
    /// the endpoints registered after it.
    /// </summary>
    public static IApplicationBuilder UseSwaggerAuthorization(this IApplicationBuilder builder,
        IConfiguration configuration)
    {
        return builder.UseMiddleware<SwaggerBasicAuthMiddleware>(configuration);
    }
}
