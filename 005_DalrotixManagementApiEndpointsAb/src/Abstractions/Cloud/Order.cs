using Dalrotix.Management.Abstractions.Cloud.Instance;

namespace Dalrotix.Management.Abstractions.Cloud.Order;

/// <summary>
/// Where a cloud order stands; a new order starts as New.
/// </summary>
public enum OrderStatus
{
    New,
}

/// <summary>
/// One cloud order as the management API lists it: the fields its create and update requests carry.
/// </summary>
public sealed class CloudOrder
{
    public int Id { get; set; }
    public string? Uuid { get; set; }
    public int? SubscriptionLicenseId { get; set; }
    public int UserId { get; set; }
    public string? AdminEmailAddress { get; set; }
    public CloudLicenseType CloudLicenseType { get; set; }
    public OrderStatus Status { get; set; }
    public DataCenter DataCenter { get; set; }
    public string? SubdomainName { get; set; }
    public string? TimeZone { get; set; }
    public CloudInstanceSize Size { get; set; }
    public DateTime? ExpiresAt { get; set; }
}
