namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.User.Requests;

/// <summary>
/// Request to list users in a specific cloud license with pagination
/// </summary>
public class ListCloudLicenseUsersRequest
{
    /// <summary>
    /// Cloud license UUID to fetch users for
    /// </summary>
#pragma warning disable CS8618, CS9264
    public string CloudLicenseUuid { get; set; }
#pragma warning restore CS8618, CS9264

    /// <summary>
    /// Page number (1-based)
    /// </summary>
    public int Page { get; set; }

    /// <summary>
    /// Number of items per page
    /// </summary>
    public int PageSize { get; set; }
}
