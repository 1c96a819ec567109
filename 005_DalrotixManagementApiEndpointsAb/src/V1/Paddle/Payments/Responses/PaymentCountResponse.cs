/*
 * Response carrying a single payment count, zero unless set.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Payments.Responses
{
    public sealed class PaymentCountResponse
    {
        public int Count { get; init; }
    }
}
