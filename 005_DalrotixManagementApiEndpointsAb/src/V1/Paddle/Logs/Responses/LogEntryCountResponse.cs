/*
 * Response carrying a single log entry count, zero unless set.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Logs.Responses
{
    public sealed class LogEntryCountResponse
    {
        public int Count { get; init; }
    }
}
