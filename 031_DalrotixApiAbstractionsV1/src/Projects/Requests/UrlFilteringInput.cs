/*
 * Holds excluded paths, included paths and seed URLs as nullable read-only lists.
 */
using System.Collections.Generic;

namespace Dalrotix.Api.Abstractions.V1.Projects.Requests;

public sealed record UrlFilteringInput(
    IReadOnlyList<string>? ExcludedUrlPaths,
    IReadOnlyList<string>? IncludedUrlPaths,
    IReadOnlyList<string>? SeedUrls
);
