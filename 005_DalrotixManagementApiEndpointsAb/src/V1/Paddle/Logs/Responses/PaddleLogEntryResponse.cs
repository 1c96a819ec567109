/*
 * Read-only record of one log entry: id, creation time, a byte warning level, message, an optional
 * IP address, and error and processed flags.
 */
using System;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Logs.Responses
{
    public sealed class PaddleLogEntryResponse
    {
        public int Id { get; init; }
        public DateTime CreatedDate { get; init; }
        public byte WarningLevel { get; init; }
        public string Message { get; init; } = string.Empty;
        public string? IpAddress { get; init; }
        public bool IsError { get; init; }
        public bool IsProcessed { get; init; }
    }
}
