/*
 * Carries replacement values for an existing cloud order, which is identified by its numeric Id.
 */
using Dalrotix.Management.Abstractions.Cloud.Instance;
using Dalrotix.Management.Abstractions.Cloud.Order;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Order.Requests;

public sealed class UpdateCloudOrderRequest
{
    public int              Id            { get; set; }
    public string?          Uuid           { get; set; }
    /// <summary>
    /// Unlike the create request, SubscriptionLicenseId is not nullable here, and unset enums read
    /// as their zero values.
    /// </summary>
    public int               SubscriptionLicenseId { get; set; }
    public int               UserId          { get; set; }
    public string?            AdminEmailAddress { get; set; }
    public CloudLicenseType   CloudLicenseType { get; set; }
    public OrderStatus        Status          { get; set; }
    public DataCenter         DataCenter      { get; set; }
    public string?            SubdomainName   { get; set; }
    /// <summary>
    /// Only TimeZone has a default, Europe/London, and the other strings stay null if omitted.
    /// </summary>
    public string             TimeZone        { get; set; } = "Europe/London";
}
