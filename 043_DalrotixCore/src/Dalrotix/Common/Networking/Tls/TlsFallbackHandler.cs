using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Authentication;
using Serilog;

namespace Dalrotix.Common.Networking.Tls;

/// <summary>
/// Sends through a handler built by the factory. When the TLS handshake of a request without a
/// body fails, the request is sent again through a second handler from the same factory limited to
/// TLS 1.2 (see MacOsTlsBackend.PinToSecureTransport), and later requests to that host go there
/// directly.
/// </summary>
public sealed class TlsFallbackHandler : DelegatingHandler
{
    private readonly ILogger _logger;
    private readonly Lazy<HttpMessageInvoker> _fallback;
    private readonly ConcurrentDictionary<string, bool> _fallbackHosts = new(StringComparer.OrdinalIgnoreCase);

    public TlsFallbackHandler(Func<SocketsHttpHandler> handlerFactory, ILogger logger)
        : base(handlerFactory())
    {
        _logger = logger;
        _fallback = new Lazy<HttpMessageInvoker>(() =>
        {
            var handler = handlerFactory();
            handler.SslOptions.EnabledSslProtocols = SslProtocols.Tls12;
            return new HttpMessageInvoker(handler, disposeHandler: true);
        });
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var host = request.RequestUri?.Host;
        if (host != null && _fallbackHosts.ContainsKey(host))
        {
            return await _fallback.Value.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (host != null && request.Content == null && IsHandshakeFailure(ex))
        {
            _logger.Warning(ex, "TLS handshake with {Host} failed; retrying with TLS 1.2", host);
            _fallbackHosts[host] = true;
            return await _fallback.Value.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }

    private static bool IsHandshakeFailure(HttpRequestException ex)
    {
        return ex.HttpRequestError == HttpRequestError.SecureConnectionError || ex.InnerException is AuthenticationException;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && _fallback.IsValueCreated)
        {
            _fallback.Value.Dispose();
        }

        base.Dispose(disposing);
    }
}
