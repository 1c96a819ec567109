/*
 * Response carrying health and configuration flags, both false unless set.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Api.Responses
{
    public sealed class PaddleHealthResponse
    {
        public bool IsHealthy { get; init; }
        public bool IsConfigured { get; init; }
    }
}
