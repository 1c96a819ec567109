namespace Dalrotix.Monitoring.Logging;

/// Classifies Rebex TLS outcomes where the remote peer or socket time limit is the evidence.
internal static class RefusedTlsHandshake
{
    private const string RebexTls13ExceptionTypeName = "Rebex.Net.Tls13.Tls13Exception";
    /// <summary>
    /// Caps recursion through nested aggregates; deeper nesting counts as not a refusal.
    /// </summary>
    private const int MaxDepth = 16;

    // The exception is matched by type name and message: a remote alert of handshake failure or
    // protocol version, or the socket time-limit message below.
    private const string RebexTimeLimitMessage =
        "The operation was not completed within the specified time limit.";

    public static bool Is(Exception exception)
    {
        // Exact full-name match, so no Rebex type is referenced and derived exception types do not
        // qualify. Both checks are ordinal and case-sensitive.
        return string.Equals(
                exception.GetType().FullName,
                RebexTls13ExceptionTypeName,
                StringComparison.Ordinal)
            && (IsRemoteRefusal(exception.Message)
                || string.Equals(exception.Message, RebexTimeLimitMessage, StringComparison.Ordinal));
    }

    private static bool IsRemoteRefusal(string message)
    {
        // The remote source and one of the two alerts must both appear; an alert raised locally
        // does not count.
        return message.Contains("Source:Remote", StringComparison.Ordinal)
            && (message.Contains("Alert:HandshakeFailure", StringComparison.Ordinal)
                || message.Contains("Alert:ProtocolVersion", StringComparison.Ordinal));
    }

    /// <summary>True when the exception is, or is an aggregate exclusively of, a remote TLS refusal.</summary>
    public static bool IsOnly(Exception? exception)
    {
        return IsOnly(exception, depth: 0);
    }

    private static bool IsOnly(Exception? exception, int depth)
    {
        // Null or too deep yields false, so doubt never counts as a refusal.
        if (exception is null || depth >= MaxDepth)
        {
            return false;
        }

        if (exception is AggregateException aggregate)
        {
            // An empty aggregate holds no refusal, so it is false rather than vacuously true.
            if (aggregate.InnerExceptions.Count == 0)
            {
                return false;
            }

            // One inner exception that is not a refusal makes the whole aggregate false.
            foreach (var inner in aggregate.InnerExceptions)
            {
                if (!IsOnly(inner, depth + 1))
                {
                    return false;
                }
            }
            return true;
        }

        return Is(exception);
    }
}
