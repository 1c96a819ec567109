namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// Raised when the rate-limit retry journal cannot be read, written or verified.
/// </summary>
public sealed class RateLimitJournalException : Exception
{
    public RateLimitJournalException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
