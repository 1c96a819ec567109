using System.Collections.Generic;
using System.Linq;
using Dalrotix.Api.Abstractions.V1.Urls.Requests;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Api.Core.Urls;

/// <summary>
/// Resolves the effective URL sort definition and converts it to the engine's sort type.
/// </summary>
public static class UrlSort
{
    /// <summary>
    /// Default sort: URL ascending.
    /// </summary>
    public static readonly IReadOnlyList<SortField> Default = new[] { new SortField("Url", "Asc") };

    /// <summary>
    /// Resolves the effective sort definition: the request's sort when specified, otherwise the
    /// default sort.
    /// </summary>
    public static IReadOnlyList<SortField> Resolve(IReadOnlyList<SortField>? requested)
    {
        // A null or empty sort list falls back to the default, so the engine always receives at
        // least one sort field.
        return requested is { Count: > 0 } ? requested : Default;
    }

    /// <summary>
    /// Converts the effective sort definition to the engine's <see cref="Sort"/> type.
    /// </summary>
    public static List<Sort> ToEngineSorts(IReadOnlyList<SortField> sort)
    {
        // Any order other than a case-insensitive "Desc" becomes ascending, including null or
        // misspelled values.
        return sort.Select(s => new Sort
        {
            Field = s.Field,
            Operator = string.Equals(s.Order, "Desc", System.StringComparison.OrdinalIgnoreCase)
                ? SortOperator.Desc
                : SortOperator.Asc
        }).ToList();
    }
}
