/*
 * Request carrying a country code, empty by default, for a product price.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Api.Requests
{
    public sealed class GetProductPriceRequest
    {
        public string CountryCode { get; set; } = string.Empty;
    }
}
