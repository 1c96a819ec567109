namespace Dalrotix.Core.WebsiteAuditor.Social;
/// <summary>
/// Evaluates a stored image response against third-party social iframe
/// practical limits.
/// </summary>
public static class SocialImageChecks
{
    /// <summary>
    /// Commonly enforced Facebook/X preview-card limit.
    /// </summary>
    public const long MaxFileSize = 5L * 1024 * 1024;

    /// <summary>
    /// Commonly recommended <c>small</c> Twitter image aspect: 1200px by 630px.
    /// </summary>
    public const int RecommendedWidth = 1200;

    /// <summary>
    /// Commonly recommended <c>small</c> Twitter image aspect: 1200px by 630px.
    /// </summary>
    public const int RecommendedHeight = 630;

    /// <summary>
    /// Rounded 1.91:1 ratio used for the image-size diagnostic.
    /// </summary>
    public const double RecommendedRatio = 1.91;

    /// <summary>
    /// Five per cent relative dimension tolerance.
    /// </summary>
    public const double Tolerance = .05;

    /// <summary>
    /// True when the image was disallowed or returned a status other than
    /// HTTP 200.
    /// </summary>
    public static bool Non200(SocialImageResult result)
        => result.Disallowed || result.HttpStatus is not (null or 200);

    /// <summary>
    /// True when the service returned a non-image content type.
    /// </summary>
    public static bool Invalid(SocialImageResult result)
        => result.HttpStatus == 200 && !IsSupported(result.ContentType);

    /// <summary>
    /// True when an otherwise usable image exceeds the practical cut-off.
    /// </summary>
    public static bool Over5MB(SocialImageResult result)
        => result.HttpStatus == 200 && result.FileSize > MaxFileSize;

    /// <summary>
    /// True when at least one dimension is at least 5% away from the
    /// Dalrotix-recommended 1200 x 630 card through examining the aspect ratio
    /// and minimum viewport-safe width/height.
    /// </summary>
    public static bool IncorrectSize(SocialImageResult result)
    {
        // Size is judged only for a supported image that returned 200 and has positive dimensions,
        // so a failed fetch is never reported twice.
        if (result.HttpStatus != 200 || !IsSupported(result.ContentType) || result.Width is not > 0 || result.Height is not > 0)
        {
            return false;
        }

        double width = result.Width!.Value;
        double height = result.Height!.Value;

        // Example: 1200×630 has a ratio of about 1.905 and passes. 1000×1000 has a ratio of 1,
        // which is far outside 5%. 1100×600 fails because 1100 is below 1140 (1200 × 0.95).
        return Math.Abs((width / height) - RecommendedRatio) / RecommendedRatio > Tolerance
            || width < RecommendedWidth * (1 - Tolerance)
            || height < RecommendedHeight * (1 - Tolerance);
    }

    /// <summary>
    /// Dimension advice is only applied to card types that render a large
    /// image. Summary cards use a different image size contract, and a
    /// missing or unknown card type is not reported.
    /// </summary>
    public static bool XCardIncorrectSize(SocialImageResult result, TwitterCardType? cardType)
        => cardType is not (null or TwitterCardType.None or TwitterCardType.Summary) && IncorrectSize(result);

    /// <summary>
    /// Normalises the content-type header before checking the supported
    /// iframe image formats.
    /// </summary>
    public static string? NormaliseContentType(string? headerValue)
    {
        if (string.IsNullOrWhiteSpace(headerValue))
        {
            return null;
        }

        var separator = headerValue.IndexOf(';');
        // Example: "Image/PNG; charset=x" becomes "image/png", so the ordinal set lookup below
        // matches.
        return (separator >= 0 ? headerValue[..separator] : headerValue)
            .Trim()
            .ToLowerInvariant();
    }

    private static bool IsSupported(string? contentType)
        => contentType is not null && SupportedContentTypes.Contains(contentType);

    private static readonly HashSet<string> SupportedContentTypes = new(StringComparer.Ordinal)
    {
        "image/jpeg",
        "image/jpg",
        "image/pjpeg",
        "image/png",
        "image/gif",
        "image/webp"
    };
}
