using System.Security.Cryptography;
using System.Text;

namespace Dalrotix.Monitoring.Logging;

/// <summary>
/// Derives a stable identity for what an exception concerns, from already-normalised inputs
/// - an exception's type name and the inputs it was raised with.
///
/// The output is the boundary that makes per-issue aggregation affordable: every consumer
/// here bills on distinct label values rather than on volume, and an exception that carries
/// its inputs inside its message otherwise mints a new issue per value - one per URL in a
/// crawl of 200,000.
///
/// It is computed at every capture site and recorded on the log event, so that the log
/// event, the span status, and the Sentry event all agree on what an exception is called.
///
/// It identifies no crawl, audit, URL list, or user.
/// </summary>
public static class ExceptionFingerprint
{
    /// <summary>
    /// How many bytes of the digest form the identity. Sixty-four bits: ample across the
    /// handful of exception types this system raises, and short enough that the label carries
    /// no further info-leak risk than the type alone.
    /// </summary>
    private const int FingerprintBytes = 8;

    private const char Separator = '|';

    /// <summary>
    /// The identity of an exception of <paramref name="exceptionType"/> raised over
    /// <paramref name="parts"/>.
    /// </summary>
    /// <remarks>
    /// The framing is separator-joined with no case transformation.
    /// </remarks>
    public static string Compute(string exceptionType, IEnumerable<string> parts)
    {
        ArgumentNullException.ThrowIfNull(exceptionType);
        ArgumentNullException.ThrowIfNull(parts);

        // Example: type "X" with parts ["a","b"] hashes "X|a|b"; a part containing '|' can frame
        // the same text as a different split.
        var framed = string.Join(Separator, parts.Prepend(exceptionType));

        Span<byte> digest = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(Encoding.UTF8.GetBytes(framed), digest);

        // The first 8 bytes of the SHA-256 give 16 lowercase hex characters.
        return Convert.ToHexStringLower(digest[..FingerprintBytes]);
    }
}
