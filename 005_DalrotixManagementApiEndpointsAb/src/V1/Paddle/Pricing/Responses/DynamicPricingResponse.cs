/*
 * Lists per-currency prices and is empty by default. Each entry holds a currency, an auth code and
 * a price, all as strings, so the price is text rather than a decimal.
 */
using System.Collections.Generic;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Pricing.Responses
{
    public sealed class DynamicPricingResponse
    {
        public IReadOnlyList<CurrencyPriceResponse> Prices { get; init; } = System.Array.Empty<CurrencyPriceResponse>();
    }

    public sealed class CurrencyPriceResponse
    {
        public string Currency { get; init; } = string.Empty;
        public string AuthCode { get; init; } = string.Empty;
        public string Price { get; init; } = string.Empty;
    }
}
