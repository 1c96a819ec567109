namespace Dalrotix.Core.WebsiteAuditor.Social;

/// <summary>
/// The outcome of requesting a social image.
/// </summary>
/// <param name="HttpStatus">Null where no request was made, 0 where no response was received.</param>
/// <param name="Disallowed">True where no request was made because robots.txt disallowed the URL.</param>
/// <param name="ContentType">The media type the server reported.</param>
/// <param name="FileSize">The length in bytes, where known.</param>
/// <param name="Width">The width in pixels, where known.</param>
/// <param name="Height">The height in pixels, where known.</param>
public sealed record SocialImageResult(
    int? HttpStatus,
    bool Disallowed,
    string? ContentType,
    long? FileSize,
    int? Width,
    int? Height)
{
    /// <summary>No request was made because robots.txt disallowed the URL.</summary>
    public static SocialImageResult NotRequestedDisallowed { get; } = new(null, true, null, null, null, null);

    /// <summary>The request failed outright, so no response was received.</summary>
    public static SocialImageResult NoResponse { get; } = new(0, false, null, null, null, null);

    /// <summary>No request was made.</summary>
    public static SocialImageResult NotRequested { get; } = new(null, false, null, null, null, null);
}
