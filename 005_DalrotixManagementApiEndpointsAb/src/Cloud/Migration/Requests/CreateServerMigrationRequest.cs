/*
 * Identifies by numeric ID the server a new migration is created for.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Migration.Requests;

public sealed class CreateServerMigrationRequest
{
    public int ServerId { get; set; }
}
