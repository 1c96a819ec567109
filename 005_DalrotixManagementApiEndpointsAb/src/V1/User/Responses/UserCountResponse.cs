namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.User.Responses;

/// <summary>
/// Response containing the total count of users without downloading all data.
/// </summary>
public sealed class UserCountResponse
{
    /// <summary>
    /// The count alone, without the user records.
    /// </summary>
    public int Count { get; set; }
}
