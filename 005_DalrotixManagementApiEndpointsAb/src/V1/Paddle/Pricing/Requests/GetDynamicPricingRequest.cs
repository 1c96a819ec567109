/*
 * Request carrying only a Quantity, zero unless set, for dynamic pricing.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Pricing.Requests
{
    public sealed class GetDynamicPricingRequest
    {
        public int Quantity { get; set; }
    }
}
