/*
 * Fixed size, count and time bounds for the relay protocol; RelayProtocol checks request targets,
 * request IDs, trace headers and header sets against the matching values here.
 */
using System;

namespace Dalrotix.MCP.Desktop.Relay.Protocol;

public static class RelayLimits
{
    /// <summary>
    /// A version 00 traceparent is always 2+1+32+1+16+1+2 = 55 characters.
    /// </summary>
    public const int TraceParentCharacters = 55;
    public const int TraceStateCharacters = 512;
    public const int TraceStateMembers = 32;
    public const int RequestIdCharacters = 64;
    public const int RequestTargetCharacters = 4096;
    public const int HeaderCount = 32;
    public const int HeaderNameCharacters = 128;
    public const int HeaderValueCharacters = 8192;
    public const int HeaderBytes = 16384;
    /// <summary>
    /// 4096 * 1024 = 4,194,304 bytes (4 MiB); the response and WebSocket limits below are 16 MiB
    /// and 24 MiB.
    /// </summary>
    public const int RequestBodyBytes = 4096 * 1024;
    public const int ResponseBodyBytes = 16 * 1024 * 1024;
    public const int WebSocketMessageBytes = 24 * 1024 * 1024;
    public const int GatewayAssertionCharacters = 4096;
    public const int AgentTokenCharacters = 8192;
    public const int PendingRequests = 32;
    public const int ConcurrentDesktopRequests = 8;
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan GatewayAssertionLifetime = TimeSpan.FromSeconds(30);
}
