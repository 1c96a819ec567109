/*
 * Request naming a target plan id and a user id for a plan change.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Subscriptions.Requests
{
    public sealed class ChangeSubscriptionPlanRequest
    {
        public int TargetPlanId { get; set; }
        public int UserId { get; set; }
    }
}
