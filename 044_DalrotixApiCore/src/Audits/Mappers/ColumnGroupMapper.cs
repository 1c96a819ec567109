using System.Text.Json;
using Dalrotix.Api.Abstractions.V1.Audits.Responses;
using Dalrotix.Core.Reports;

namespace Dalrotix.Api.Core.Audits.Mappers;

/// <summary>
/// Maps the report engine's column groups to the column-discovery response. Sub-groups are listed
/// after their parent as groups of their own; a column is filterable when it carries a query filter,
/// whose range gives Min and Max.
/// </summary>
public static class ColumnGroupMapper
{
    public static IReadOnlyList<ColumnGroupResponse> ToResponse(IEnumerable<ExplorerColumnGroup> groups)
    {
        var result = new List<ColumnGroupResponse>();
        Add(groups, result);
        return result;
    }

    private static void Add(IEnumerable<ExplorerColumnGroup>? groups, List<ColumnGroupResponse> result)
    {
        foreach (var group in groups ?? [])
        {
            result.Add(new ColumnGroupResponse(group.Name, (group.Columns ?? []).Select(ToResponse).ToArray()));
            Add(group.SubGroups, result);
        }
    }

    private static ColumnResponse ToResponse(ExplorerColumn column)
    {
        var type = Nullable.GetUnderlyingType(column.Type) ?? column.Type;
        var filter = column.QueryFilterAttribute;
        return new ColumnResponse(
            column.PropertyName,
            column.DisplayName,
            JsonNamingPolicy.SnakeCaseLower.ConvertName(type?.Name ?? "string"),
            filter is not null,
            filter?.Min,
            filter?.Max);
    }
}
