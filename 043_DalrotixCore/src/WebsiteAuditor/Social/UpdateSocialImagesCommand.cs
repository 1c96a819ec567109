/*
 * Runs one social image pass as a process command: it reports progress as 0 of 1, passes the
 * stored settings, fetcher and policy to SocialImages.Run with the command's cancellation token,
 * logs the count returned, then reports 1 of 1.
 */
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Social;

/// <summary>
/// Runs the social image fetches as a process of its own and logs how many distinct image URLs
/// were requested.
/// </summary>
public sealed class UpdateSocialImagesCommand : ProcessDatabaseCommand
{
    private readonly WebsiteAuditCrawlSettings _settings;
    private readonly ISocialImageFetcher _fetcher;
    private readonly SocialImageRequestPolicy _policy;

    public UpdateSocialImagesCommand(WebsiteAuditCrawlSettings settings, ISocialImageFetcher fetcher,
        SocialImageRequestPolicy policy, Action<string, int, int, int> message, CancellationToken cancellationToken)
        : base(message, cancellationToken)
    {
        _settings = settings;
        _fetcher = fetcher;
        _policy = policy;
    }

    public override void Execute(IDatabaseSession databaseSession)
    {
        SendMessage("Requesting Open Graph and X card images", 0, 1);

        // Returns 0 when the SEO audit or social analysis is off, and on a cancelled run returns
        // the count without writing anything, so the closing message is still sent.
        var fetched = SocialImages.Run(databaseSession, _settings, _fetcher, _policy, CancellationToken);

        Logger.Information("Requested {SocialImageCount} distinct social image URLs", fetched);

        SendMessage("Requested Open Graph and X card images", 1, 1);
    }
}
