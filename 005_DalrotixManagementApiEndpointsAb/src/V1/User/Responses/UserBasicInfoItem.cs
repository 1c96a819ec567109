namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.User.Responses;

/// <summary>
/// The user's own record in the detailed user view.
/// </summary>
public sealed class UserBasicInfoItem
{
    public int Id { get; set; }
    public string Email { get; set; } = null!;
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public DateTime CreatedDate { get; set; }
}
