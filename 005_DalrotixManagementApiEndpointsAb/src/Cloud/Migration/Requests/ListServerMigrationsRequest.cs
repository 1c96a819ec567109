/*
 * Filters and pages a migration listing; a null MigrationStatus sets no status filter, and Page
 * and PageSize are zero unless set.
 */
using Dalrotix.Management.Abstractions.Cloud.Migration;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Migration.Requests;

public sealed class ListServerMigrationsRequest
{
    public MigrationStatus? MigrationStatus { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
