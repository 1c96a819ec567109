/*
 * Pairs a workspace URL, which is empty until set, with a subscription license ID.
 */
using Dalrotix.Management.Abstractions.Cloud.Order;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Order.Responses;

public class NewCloudOrderStatusResponse
{
    public string WorkspaceUrl { get; set; } = string.Empty;
    public int SubscriptionLicenseId { get; set; }
}
