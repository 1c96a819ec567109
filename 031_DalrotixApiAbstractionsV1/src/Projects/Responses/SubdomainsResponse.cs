namespace Dalrotix.Api.Abstractions.V1.Projects.Responses;

/// <summary>
/// Subdomain settings for a project.
/// </summary>
/// <param name="Mode">
/// Subdomain mode (e.g., "RemainOnStartingSubdomain", "CrawlUsingRootDomain").
/// </param>
public sealed record SubdomainsResponse(string Mode);
