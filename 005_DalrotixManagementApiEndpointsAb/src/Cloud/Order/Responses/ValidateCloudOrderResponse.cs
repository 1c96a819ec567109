/*
 * Reports an order validation result: the subscription license ID, the user ID and whether the
 * order already exists.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Order.Responses;

public sealed class ValidateCloudOrderResponse
{
    public int  SubscriptionLicenseId { get; set; }
    public bool OrderAlreadyExists    { get; set; }
    public int  DalrotixUserId        { get; set; }
}
