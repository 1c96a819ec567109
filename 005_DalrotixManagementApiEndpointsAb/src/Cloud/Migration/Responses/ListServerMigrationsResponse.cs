/*
 * Returns migrations as CloudOrder records, and the list is empty rather than null by default.
 */
using Dalrotix.Management.Abstractions.Cloud.Order;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Migration.Responses;

public sealed class ListServerMigrationsResponse
{
    public List<CloudOrder> Orders { get; set; } = [];
}
