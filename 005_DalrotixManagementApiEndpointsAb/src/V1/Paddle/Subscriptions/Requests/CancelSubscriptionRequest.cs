/*
 * Request carrying the user id whose subscription is to be cancelled.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Subscriptions.Requests
{
    public sealed class CancelSubscriptionRequest
    {
        public int UserId { get; set; }
    }
}
