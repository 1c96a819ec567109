/*
 * Request to apply a decimal discount to a subscription, either once or recurring.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Pricing.Requests
{
    public sealed class ApplyDiscountRequest
    {
        public int SubscriptionId { get; set; }
        public decimal DiscountAmount { get; set; }
        public bool IsRecurring { get; set; }
    }
}
