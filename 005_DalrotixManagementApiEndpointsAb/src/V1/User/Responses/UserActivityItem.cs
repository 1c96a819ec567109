/*
 * One activity record: an action name, its timestamp and optional machine and IP details.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.User.Responses;

/// <summary>
/// Represents a single user activity item
/// </summary>
public sealed class UserActivityItem
{
    public int Id { get; set; }
    /// <summary>
    /// Action starts null despite its non-nullable type, so it must be set.
    /// </summary>
    public string Action { get; set; } = null!;
    public DateTime CreatedDate { get; set; }
    public string? MachineName { get; set; }
    public string? MachineId { get; set; }
    public string? IpAddress { get; set; }
}
