/*
 * Response carrying a single IsConfigured flag, false unless set.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Api.Responses
{
    public sealed class PaddleConfiguredResponse
    {
        public bool IsConfigured { get; init; }
    }
}
