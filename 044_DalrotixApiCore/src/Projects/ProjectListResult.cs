using System.Collections.Generic;
using Dalrotix.Api.Abstractions.V1.Projects.Responses;

namespace Dalrotix.Api.Core.Projects;

/// <summary>
/// Page result returned by <see cref="IProjectManagerService.GetProjectsAsync"/>:
/// the items on this page plus the total count across all pages matching the
/// supplied filter (for the wrapper’s <c>totalItems</c> field).
/// </summary>
/// <param name="Items">Items on the requested page (capped at <c>take</c>).</param>
/// <param name="TotalItems">Total items matching the filter across all pages.</param>
public sealed record ProjectListResult(
    IReadOnlyList<ProjectListItemResponse> Items,
    int TotalItems);
