/*
 * Fetches a social image from a URI and returns a SocialImageResult.
 */
namespace Dalrotix.Core.WebsiteAuditor.Social;

public interface ISocialImageFetcher
{
    SocialImageResult Fetch(Uri imageUri, CancellationToken cancellationToken);
}
