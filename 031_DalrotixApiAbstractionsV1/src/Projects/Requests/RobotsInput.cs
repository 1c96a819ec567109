/*
 * Holds robots and indexing flags as nullable booleans, so null stays distinct from false.
 */
namespace Dalrotix.Api.Abstractions.V1.Projects.Requests;

public sealed record RobotsInput(
    bool? RespectRobotsDirectives,
    bool? CrawlDisallowedUrls,
    bool? FollowInternalNofollow,
    bool? FollowExternalNofollow,
    bool? IgnoreNoindex,
    bool? StagingSite
);
