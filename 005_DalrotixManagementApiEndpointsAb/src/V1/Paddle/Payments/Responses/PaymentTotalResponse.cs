/*
 * Response carrying a decimal payment total, zero unless set.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Payments.Responses
{
    public sealed class PaymentTotalResponse
    {
        public decimal Total { get; init; }
    }
}
