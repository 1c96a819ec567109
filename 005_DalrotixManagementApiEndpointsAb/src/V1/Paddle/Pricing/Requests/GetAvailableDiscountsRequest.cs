/*
 * Request pairing a user id with a subscription id to query available discounts.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Pricing.Requests
{
    public sealed class GetAvailableDiscountsRequest
    {
        public int UserId { get; set; }
        public int SubscriptionId { get; set; }
    }
}
