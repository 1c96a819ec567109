namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.User.Responses;

/// <summary>
/// The lists start empty and Statistics starts as a new instance. User is null! and must be set.
/// </summary>
public sealed class UserDetailedViewResponse
{
    /// <summary>
    /// User basic information
    /// </summary>
    public UserBasicInfoItem User { get; set; } = null!;

    /// <summary>
    /// User subscriptions
    /// </summary>
    public List<UserSubscriptionItem> Subscriptions { get; set; } = [];

    /// <summary>
    /// User licenses
    /// </summary>
    public List<UserLicenseItem> Licenses { get; set; } = [];

    /// <summary>
    /// User activity tracking
    /// </summary>
    public List<UserActivityItem> RecentActivity { get; set; } = [];

    /// <summary>
    /// User invoices (all invoices, no subscription filter)
    /// </summary>
    public List<UserInvoiceItem> Invoices { get; set; } = [];

    /// <summary>
    /// User statistics and summary
    /// </summary>
    public UserStatisticsItem Statistics { get; set; } = new();
}
