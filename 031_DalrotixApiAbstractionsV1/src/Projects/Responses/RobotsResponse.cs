namespace Dalrotix.Api.Abstractions.V1.Projects.Responses;

/// <summary>
/// Robots.txt and nofollow handling.
/// </summary>
public sealed record RobotsResponse(
    bool RespectRobotsDirectives,
    bool CrawlDisallowedUrls,
    bool FollowInternalNofollow,
    bool FollowExternalNofollow,
    bool IgnoreNoindex,
    bool StagingSite);
