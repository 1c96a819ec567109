namespace Dalrotix.Api.Core.Urls;

/// <summary>
/// Thrown by <see cref="IUrlService"/> when a URL query fails or a regex match timed out.
/// The regex-timeout flag tells the two cases apart.
/// </summary>
public sealed class UrlQueryFailedException : Exception
{
    public UrlQueryFailedException(string message, bool isRegexTimeout)
        : base(message)
    {
        IsRegexTimeout = isRegexTimeout;
    }

    /// <summary>
    /// True only for a regex timeout; false means the query failed for some other reason.
    /// </summary>
    public bool IsRegexTimeout { get; }
}
