namespace Dalrotix.MCP.Cli;

// Deliberately shallow: this only proves "something is accepting connections on
// the local backend port and says /check is up". It does NOT run Initialize or
// tools/list.
internal static class BackendLivenessProbe
{
    /// <summary>
    /// With these values a dead backend is reported after roughly 6 × 2 s + 5 × 0.5 s = 14.5 s at
    /// worst.
    /// </summary>
    private const int MaxAttempts = 6;
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);

    public static async Task<bool> WaitUntilReadyAsync(
        HttpClient httpClient,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(httpClient);

        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The per-attempt timeout is linked to the caller's token, so caller cancellation
                // still propagates while a slow attempt alone is retried.
                timeout.CancelAfter(ProbeTimeout);

                using var response = await httpClient
                    .GetAsync(BackendUpstream.CheckUrl, timeout.Token);

                // A non-success status is not an error here; it simply counts as a failed attempt
                // and is retried.
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
            }
            catch (HttpRequestException) when (IsConnectionRefused)
            {
                // Backend not listening yet (or refused). Fall through and retry.
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The probe's own timeout: no server responded in time. Retry.
            }

            if (attempt < MaxAttempts)
            {
                // No delay after the last attempt, so a failure is reported immediately.
                await Task.Delay(RetryDelay, cancellationToken);
            }
        }

        return false;
    }

    // Every HttpRequestException is treated as a refused connection and retried.
    private static bool IsConnectionRefused =>
        true;
}
