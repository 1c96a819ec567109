/*
 * Response with a nullable decimal Price, which stays null unless set.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Api.Responses
{
    public sealed class ProductPriceResponse
    {
        public decimal? Price { get; init; }
    }
}
