using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dalrotix.Common.Networking.Tls;
using Dalrotix.Licensing.Abstractions.Desktop;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Dalrotix.MCP.Desktop.Relay;

/// <summary>
/// The desktop's backend HTTP surface: one HTTP call plus a tiny static factory.
/// </summary>
public static class DalrotixBackend
{
    /// <summary>
    /// Request header a connection client sends its installation credential on.
    /// </summary>
    public const string InstallationCredentialHeaderName = "X-Dalrotix-Relay-Installation-Credential";

    /// <summary>
    /// Creates the client every credential-bearing backend call routes through, pinned by
    /// <see cref="MacOsTlsBackend.PinToSecureTransport"/>.
    /// </summary>
    /// <remarks>
    /// Auto-redirect is <b>off</b>: <c>FetchRelayTokenAsync</c> treats every 3xx as the
    /// non-2xx it is.
    /// </remarks>
    public static System.Net.Http.HttpClient CreateCredentialBearingClient() =>
        new(MacOsTlsBackend.PinToSecureTransport(new System.Net.Http.SocketsHttpHandler { AllowAutoRedirect = false }));

    /// <summary>
    /// True when <paramref name="response"/> carries the credential-rejection marker, as
    /// opposed to an unmarked 401.
    /// </summary>
    public static bool IsCredentialRejection(System.Net.Http.HttpResponseMessage response)
    {
        return RelayInstallationCredentialRejection.IsRejection(response);
    }

    /// <summary>
    /// Handles an unmarked 401 — a 401 without the credential-rejection marker. It is treated
    /// as TransientFailure: keep the enrollment and retry. Never CredentialRejected, never
    /// AuthorizationDenied.
    /// </summary>
    private static RelayTokenFetchResult UnmarkedUnauthorized(ILogger? scoped)
    {
        scoped?.Warning(
            "relay-token request returned 401 without the {HeaderName} marker; treating as transient and preserving the enrollment",
            "X-Dalrotix-Relay-Credential-Rejected");

        return RelayTokenFetchResult.TransientFailure();
    }

    /// <summary>
    /// Performs the relay-token exchange.
    /// </summary>
    /// <param name="http">A credential-bearing <see cref="System.Net.Http.HttpClient"/>.</param>
    /// <param name="tokenEndpoint">The relay-token endpoint.</param>
    /// <param name="credentials">The fields this route requires.</param>
    /// <param name="cancellationToken">Propagated through the HTTP call and any response
    /// body read.</param>
    /// <param name="logger">Optional Serilog logger for the decision log — logs id-like
    /// metadata (status code) only, never any secret value or body.</param>
    /// <returns>How the exchange resolved.</returns>
    public static async Task<RelayTokenFetchResult> FetchRelayTokenAsync(
        System.Net.Http.HttpClient http,
        Uri tokenEndpoint,
        RelayLicenceCredentials credentials,
        CancellationToken cancellationToken,
        ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(tokenEndpoint);
        ArgumentNullException.ThrowIfNull(credentials);

        ILogger? scoped = logger?.ForContext("SourceContext", nameof(DalrotixBackend));

        // Only the id-like fields go in the body; the installation credential travels in
        // its own header.
        var body = new
        {
            credentials.UserId,
            credentials.SubscriptionLicenseId,
            credentials.MachineId,
            credentials.MachineName,
        };

        // Declared outside the try so the catch below covers only sending, while body parsing
        // keeps its own narrower handling.
        HttpResponseMessage response;

        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, tokenEndpoint)
            {
                Content = JsonContent.Create(body),
            };

            // Not Add(): the credential value is opaque and must not be validated.
            request.Headers.TryAddWithoutValidation(
                InstallationCredentialHeaderName,
                credentials.InstallationCredential);

            // Redirects are not followed on the client this expects, so a 3xx lands in the
            // non-success branch as TransientFailure.
            response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Caller cancellation is excluded from this filter and propagates to the caller instead of
            // being reported as a transient failure; an HttpClient timeout is reported as transient.
            scoped?.Warning(ex, "relay-token request failed to send");
            return RelayTokenFetchResult.TransientFailure();
        }

        using (response)
        {
            // The status code is checked before the body is read, so an error body is never parsed
            // or logged.
            if (!response.IsSuccessStatusCode)
            {
                scoped?.Warning("relay-token request failed with status {StatusCode}", (int)response.StatusCode);

                // Only the marked 401 and a 403 are terminal — every other non-2xx
                // preserves the enrollment.
                return response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized when RelayInstallationCredentialRejection.IsRejection(response)
                        => RelayTokenFetchResult.CredentialRejected(),
                    // An unmarked 401 is not the credential gate's answer — keep the
                    // enrollment.
                    HttpStatusCode.Unauthorized => UnmarkedUnauthorized(scoped),
                    HttpStatusCode.Forbidden => RelayTokenFetchResult.AuthorizationDenied(),
                    _ => RelayTokenFetchResult.TransientFailure(),
                };
            }

            JsonElement content;

            try
            {
                // Cancellation still propagates here; only the listed parse and IO errors are
                // mapped to TransientFailure.
                content = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException or IOException)
            {
                scoped?.Warning(ex, "relay-token response body was unreadable");
                return RelayTokenFetchResult.TransientFailure();
            }

            // A body that is not a JSON object, or a token that is not a string (for example a
            // number or null), yields null rather than throwing.
            string? token = content.ValueKind == JsonValueKind.Object
                && content.TryGetProperty("token", out JsonElement tokenElement)
                && tokenElement.ValueKind == JsonValueKind.String
                    ? tokenElement.GetString()
                    : null;

            string? relayInstallationId = content.ValueKind == JsonValueKind.Object
                && content.TryGetProperty("relayInstallationId", out JsonElement relayInstallationIdElement)
                && relayInstallationIdElement.ValueKind == JsonValueKind.String
                    ? relayInstallationIdElement.GetString()
                    : null;

            // A 200 missing either field, with a blank token, or with an id that is not 32
            // lowercase hex characters counts as transient, so no ticket ever holds an unvalidated
            // id.
            if (string.IsNullOrWhiteSpace(token)
                || !RelayConnectionTicket.IsRelayInstallationId(relayInstallationId))
            {
                scoped?.Warning("relay-token response did not carry a token and installation id");
                return RelayTokenFetchResult.TransientFailure();
            }

            // The id is non-null here because IsRelayInstallationId rejects null.
            return RelayTokenFetchResult.Success(token, relayInstallationId!);
        }
    }
}
