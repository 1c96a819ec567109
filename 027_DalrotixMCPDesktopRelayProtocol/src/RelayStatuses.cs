/*
 * Holds the relay status strings and the numeric HTTP and WebSocket close codes used to report
 * relay outcomes.
 */
namespace Dalrotix.MCP.Desktop.Relay.Protocol;

public static class RelayStatuses
{
    public const string NoAgent = "no-agent";
    public const string AgentDisconnected = "agent-disconnected";
    public const string Timeout = "timeout";
    public const string Overloaded = "overloaded";
}

public static class RelayStatusCodes
{
    public const int Malformed = 400;
    public const int Forbidden = 403;
    public const int NotFound = 404;
    public const int MethodNotAllowed = 405;
    public const int PayloadTooLarge = 413;
    public const int UriTooLong = 414;
    public const int TooManyRequests = 429;
    public const int NoAgent = 503;
    public const int Timeout = 504;
    /// <summary>
    /// 1008, 1009 and 1013 are WebSocket close codes, not HTTP statuses: policy violation, message
    /// too big and try again later.
    /// </summary>
    public const int WebSocketPolicyViolation = 1008;
    public const int WebSocketMessageTooBig = 1009;
    public const int WebSocketTryAgainLater = 1013;
}
