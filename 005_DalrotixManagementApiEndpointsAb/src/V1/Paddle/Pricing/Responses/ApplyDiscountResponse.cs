/*
 * Result of applying a discount: a success flag and an optional error message.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Pricing.Responses
{
    public sealed class ApplyDiscountResponse
    {
        public bool Success { get; init; }
        public string? ErrorMessage { get; init; }
    }
}
