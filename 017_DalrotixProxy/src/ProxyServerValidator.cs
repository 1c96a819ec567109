using System.Net;
using System.Net.Sockets;

namespace Dalrotix.Proxy;

/// <summary>
/// Provides upstream proxy validation using DNS resolution and TCP connectivity checks.
/// </summary>
public static class ProxyServerValidator
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Validates that the specified upstream host and port are reachable.
    /// </summary>
    /// <param name="host">The upstream hostname or IP address.</param>
    /// <param name="port">The upstream port number.</param>
    /// <param name="timeout">
    /// Connection timeout. If <see langword="null"/>, defaults to
    /// <see cref="DefaultTimeout"/> (<c>5</c> seconds).
    /// </param>
    /// <param name="ct">A token to cancel the validation.</param>
    /// <returns>
    /// A <see cref="ProxyValidationResult"/> indicating whether the upstream is reachable,
    /// along with an error message if validation failed.
    /// </returns>
    public static async Task<ProxyValidationResult> ValidateUpstreamAsync(
        string host,
        int port,
        TimeSpan? timeout = default,
        CancellationToken ct = default)
    {
        // Range and host problems are returned as an invalid result rather than thrown. Argument
        // exceptions are reserved for ProxyServer.ValidateOptions.
        if (port < 1 || port > 65535)
        {
            return new ProxyValidationResult(IsValid: false, ErrorMessage: $"Port {port} is out of valid range (1-65535).");
        }

        if (string.IsNullOrWhiteSpace(host))
        {
            return new ProxyValidationResult(IsValid: false, ErrorMessage: "Host must not be empty.");
        }

        var effectiveTimeout = timeout ?? DefaultTimeout;

        IPAddress[] addresses;
        try
        {
            // Only SocketException is turned into a result. Cancellation through ct propagates to
            // the caller.
            addresses = await Dns.GetHostAddressesAsync(host, ct);
        }
        catch (SocketException ex)
        {
            return new ProxyValidationResult(IsValid: false, ErrorMessage: $"DNS resolution failed for '{host}': {ex.Message}");
        }

        if (addresses.Length == 0)
        {
            return new ProxyValidationResult(IsValid: false, ErrorMessage: $"DNS resolution returned no addresses for '{host}'.");
        }

        try
        {
            using var client = new TcpClient();
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(effectiveTimeout);

            // Only the first resolved address is tried. A host whose first record is unreachable
            // fails even if a later record would accept the connection.
            await client.ConnectAsync(addresses[0], port, timeoutCts.Token);
            return new ProxyValidationResult(IsValid: true, ErrorMessage: null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new ProxyValidationResult(IsValid: false, ErrorMessage: $"TCP connection to {host}:{port} timed out after {effectiveTimeout.TotalSeconds}s.");
        }
        catch (SocketException ex)
        {
            return new ProxyValidationResult(IsValid: false, ErrorMessage: $"TCP connection to {host}:{port} failed: {ex.Message}");
        }
    }
}

/// <summary>
/// Represents the result of an upstream proxy validation.
/// </summary>
/// <param name="IsValid">Whether the upstream proxy is reachable.</param>
/// <param name="ErrorMessage">A human-readable error description if the validation failed; otherwise <see langword="null"/>.</param>
public record ProxyValidationResult(bool IsValid, string? ErrorMessage);
