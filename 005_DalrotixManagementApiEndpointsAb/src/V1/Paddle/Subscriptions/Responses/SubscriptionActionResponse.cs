/*
 * Result of a subscription action: a success flag, an optional error message and an optional
 * subscription id.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Subscriptions.Responses
{
    public sealed class SubscriptionActionResponse
    {
        public bool Success { get; init; }
        public string? ErrorMessage { get; init; }
        public int? SubscriptionId { get; init; }
    }
}
