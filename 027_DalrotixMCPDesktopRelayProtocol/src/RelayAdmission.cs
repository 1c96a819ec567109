/*
 * Holds shared string constants for the relay: claim names for admission tokens and per-request
 * assertions, plus header names, so every party spells them identically.
 */
namespace Dalrotix.MCP.Desktop.Relay.Protocol;

public static class RelayAdmissionClaims
{
    public const string Protocol = "relay_protocol";
    public const string AdmissionExpiresAt = "admission_exp";
    public const string SessionExpiresAt = "session_exp";
    /// <summary>
    /// Unlike the other members, this is a claim value rather than a claim name, and it is an
    /// integer.
    /// </summary>
    public const int ProtocolVersion = 2;
}

public static class RelayAssertionClaims
{
    public const string Method = "method";
    public const string Path = "path";
    public const string BodySha256 = "body_sha256";
    public const string RequestId = "request_id";
}

public static class RelayHeaders
{
    public const string TraceParent = "traceparent";
    public const string TraceState = "tracestate";
    public const string GatewayProof = "X-Dalrotix-Gateway-Relay-Token";
    public const string GatewayRequestId = "X-Dalrotix-Gateway-Request-Id";
    public const string TrustedClientIp = "X-Dalrotix-Client-IP";
    public const string TrustedRelayProof = "X-Dalrotix-Relay";
    public const string RelayStatus = "X-Dalrotix-Relay-Status";
}
