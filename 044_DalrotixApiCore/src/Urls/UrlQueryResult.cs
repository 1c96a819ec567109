using System.Collections.Generic;

namespace Dalrotix.Api.Core.Urls;

/// <summary>
/// Result of querying URLs: the projected rows plus pagination metadata.
/// </summary>
public sealed record UrlQueryResult(IReadOnlyList<IReadOnlyDictionary<string, object>> Rows, int PageSize, int? TotalItems, string? NextCursor, bool HasMore);
