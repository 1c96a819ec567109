/*
 * Describes a new cloud order, and fields left unset fall back to a monthly trial license, New
 * status, Standard size and the Europe/London time zone.
 */
using Dalrotix.Management.Abstractions.Cloud.Instance;
using Dalrotix.Management.Abstractions.Cloud.Order;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Order.Requests;

public sealed class CreateCloudOrderRequest
{
    public string?            Uuid            { get; set; }
    public int?               SubscriptionLicenseId { get; set; }
    public DateTime?          ExpiresAt       { get; set; }
    public int                UserId          { get; set; }
    public int?               CloudFeaturesConfigurationId { get; set; }
    /// <summary>
    /// AdminEmailAddress and SubdomainName start null despite their non-nullable types, so a caller
    /// or binder must set them.
    /// </summary>
    public string             AdminEmailAddress { get; set; } = null!;
    public CloudLicenseType   CloudLicenseType { get; set; } = CloudLicenseType.TrialLicenseMonthly;
    public OrderStatus        Status          { get; set; } = OrderStatus.New;
    /// <summary>
    /// DataCenter has no initializer, so it defaults to the enum's zero value.
    /// </summary>
    public DataCenter         DataCenter      { get; set; }
    public string             SubdomainName   { get; set; } = null!;
    public string             TimeZone        { get; set; } = "Europe/London";
    public CloudInstanceSize  Size            { get; set; } = CloudInstanceSize.Standard;
}
