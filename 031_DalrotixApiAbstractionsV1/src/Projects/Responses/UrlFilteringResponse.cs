using System.Collections.Generic;

namespace Dalrotix.Api.Abstractions.V1.Projects.Responses;

/// <summary>
/// URL filtering rules for a project.
/// </summary>
/// <param name="ExcludedUrlPaths">List of URLs to exclude from crawl.</param>
/// <param name="IncludedUrlPaths">List of URLs to include in crawl.</param>
/// <param name="SeedUrls">List of seed URLs.</param>
public sealed record UrlFilteringResponse(
    IReadOnlyList<string> ExcludedUrlPaths,
    IReadOnlyList<string> IncludedUrlPaths,
    IReadOnlyList<string> SeedUrls);
