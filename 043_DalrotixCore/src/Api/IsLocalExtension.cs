/*
 * Decides whether an HTTP request is local from its connection addresses. IsExternal is simply the
 * negation of IsLocal.
 */
using System;
using System.Net;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Http;

namespace Dalrotix.Core.Api;

public static class IsLocalExtension
{
    private const string NullIpAddress = "::1";

    public static bool IsExternal(this HttpContext context)
    {
        return !context.IsLocal();
    }

    public static bool IsLocal(this HttpContext context)
    {
        var connection = context.Connection;
        
        if (connection.RemoteIpAddress.IsSet()) 
        {
            return connection.LocalIpAddress.IsSet()
                       ? connection.RemoteIpAddress.Equals(connection.LocalIpAddress)
                       : IPAddress.IsLoopback(connection.RemoteIpAddress);
        }

        return true;
    }

    /// <summary>
    /// An address whose text is exactly "::1" counts as not set, just like null, so such a request
    /// falls through to the local result.
    /// </summary>
    internal static bool IsSet(this IPAddress? address)
    {
        // RemoteIpAddress may be null or can convert to NullIpAddress, so filter them out
        return address != null && !string.Equals(address.ToString(), NullIpAddress, StringComparison.Ordinal);
    }
}
