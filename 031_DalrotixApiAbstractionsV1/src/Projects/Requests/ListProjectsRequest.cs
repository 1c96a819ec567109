/*
 * Asks for one page of projects; with no arguments, that is page 1 of 20 with no search filter.
 */
namespace Dalrotix.Api.Abstractions.V1.Projects.Requests;

public sealed record ListProjectsRequest(int Page = 1, int PageSize = 20, string? Search = null);
