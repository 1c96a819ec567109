/*
 * Carries replacement values for a server migration's license, order status, placement and time
 * zone.
 */
using Dalrotix.Management.Abstractions.Cloud.Instance;
using Dalrotix.Management.Abstractions.Cloud.Order;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Migration.Requests;

public sealed class UpdateServerMigrationRequest
{
    public string?            Uuid           { get; set; }
    public int                SubscriptionLicenseId { get; set; }
    public int                UserId          { get; set; }
    /// <summary>
    /// These enums are non-nullable, so an omitted one arrives as its zero value.
    /// </summary>
    public CloudLicenseType   CloudLicenseType { get; set; }
    public OrderStatus        Status          { get; set; }
    public DataCenter         DataCenter      { get; set; }
    public string?            SubdomainName   { get; set; }
    /// <summary>
    /// Defaults to the IANA zone Europe/London when no value is supplied.
    /// </summary>
    public string             TimeZone        { get; set; } = "Europe/London";
}
