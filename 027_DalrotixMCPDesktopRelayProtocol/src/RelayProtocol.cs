/*
 * Validates the parts of a relayed MCP request: the installation identity, the HTTP method, the
 * request target, header names, header set size, the request ID and the trace context. Most
 * members are static predicates that answer true or false. SanitizeRequestId instead returns a
 * value, and IsValidRequestId is built on top of it. The frame helpers turn a ReqFrame's separate
 * traceparent and tracestate properties into header pairs. Those pairs then go through the same
 * header-bound and trace-parsing checks as ordinary headers.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Dalrotix.MCP.Desktop.Relay.Protocol;

public static class RelayProtocol
{
    public const string McpPath = "/mcp";
    public const string AgentPath = "/agent";
    public const string HealthPath = "/healthz";
    public const string RequestHeaderParameterPrefix = "Mcp-Param-";
    public const int RelayInstallationIdentityLength = 32;

    /// <summary>
    /// Compared ordinally, so method names must be uppercase: 'get' is not an MCP method.
    /// </summary>
    public static readonly FrozenSet<string> McpMethods = FrozenSet.ToFrozenSet(
        ["GET", "POST", "DELETE"],
        StringComparer.Ordinal);

    /// <summary>
    /// Matched case-insensitively; IsAllowedRequestHeader also accepts names outside this set when
    /// they carry the Mcp-Param- prefix.
    /// </summary>
    public static readonly FrozenSet<string> RequestHeaderAllowlist = FrozenSet.ToFrozenSet(
        ["Accept", "Content-Type", "Last-Event-ID", "Mcp-Method", "Mcp-Name", "Mcp-Protocol-Version", "Mcp-Session-Id"],
        StringComparer.OrdinalIgnoreCase);

    public static readonly FrozenSet<string> ResponseHeaderAllowlist = FrozenSet.ToFrozenSet(
        ["Cache-Control", "Content-Type", "Expires", "Last-Modified", "Mcp-Protocol-Version", "Mcp-Session-Id", "Retry-After", "WWW-Authenticate"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts exactly 32 lowercase hex characters; uppercase 'A'-'F' fall outside both ranges, so
    /// an uppercase hex string of the right length is rejected.
    /// </summary>
    public static bool IsRelayInstallationIdentity(string? value)
    {
        if (value is null || value.Length != RelayInstallationIdentityLength)
        {
            return false;
        }

        foreach (var character in value)
        {
            if ((character is < '0' or > '9') && (character is < 'a' or > 'f'))
            {
                return false;
            }
        }

        return true;
    }

    public static bool IsMcpMethod(string? method)
    {
        return method is not null && McpMethods.Contains(method);
    }

    /// <summary>
    /// Accepts an allowlisted name, or Mcp-Param- in any case followed by at least one token
    /// character (ASCII letter, digit or the punctuation below). For example, 'mcp-param-Region'
    /// passes, while 'Mcp-Param-' alone or 'Mcp-Param-a b' fails.
    /// </summary>
    public static bool IsAllowedRequestHeader(string? name)
    {
        if (name is null)
        {
            return false;
        }
        if (RequestHeaderAllowlist.Contains(name))
        {
            return true;
        }
        if (!name.StartsWith(RequestHeaderParameterPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var suffix = name.AsSpan(RequestHeaderParameterPrefix.Length);
        if (suffix.IsEmpty)
        {
            return false;
        }
        foreach (var character in suffix)
        {
            if (!char.IsAsciiLetterOrDigit(character) && !

                       "!#$%&'*+-.^_`|~".Contains(character))
            {
                return false;
            }
        }
        return true;
    }

    public static bool IsMcpPathAndQuery(string? target)
    {
        if (string.IsNullOrEmpty(target) || target.Length > RelayLimits.RequestTargetCharacters)
        {
            return false;
        }
        if (!target.StartsWith(McpPath, StringComparison.Ordinal))
        {
            return false;
        }
        // Only the exact path /mcp, optionally followed by a query, gets past here: '/mcp' and
        // '/mcp?x=1' pass, but '/mcp/' and '/mcpx' fail because the next character is not '?'.
        if (target.Length > McpPath.Length && target[McpPath.Length] != '?')
        {
            return false;
        }
        // Rejects a fragment, a backslash, or %2F/%5C in any letter case, any of which could alter
        // the path once decoded.
        if (target.Contains('#', StringComparison.Ordinal) || target.Contains('\\', StringComparison.Ordinal))
        {
            return false;
        }
        if (target.Contains("%2f", StringComparison.OrdinalIgnoreCase)
            || target.Contains("%5c", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // With control characters and surrogate halves refused, every remaining character encodes
        // to at most 3 UTF-8 bytes.
        foreach (var character in target)
        {
            if (char.IsControl(character) || char.IsSurrogate(character))
            {
                return false;
            }
        }
        // The final bound counts UTF-8 bytes, not characters: '/mcp?q=' plus 2,100 'é' is 2,107
        // characters but 4,207 bytes, so it fails.
        return Encoding.UTF8.GetByteCount(target) <= RelayLimits.RequestTargetCharacters;
    }

    /// <summary>
    /// SanitizeRequestId returns its input unchanged only when the input is valid, and '-'
    /// otherwise. A plain '-' must be excluded explicitly, because sanitizing it also yields '-'.
    /// For example, 'abc:1' passes, while 'a b' sanitizes to '-' and fails.
    /// </summary>
    public static bool IsValidRequestId(string? value)
    {
        return value is not null
            && !string.Equals(value, "-", StringComparison.Ordinal)
            && string.Equals(SanitizeRequestId(value), value, StringComparison.Ordinal);
    }

    public static bool IsTraceHeader(string? name)
    {
        return string.Equals(name, RelayHeaders.TraceParent, StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, RelayHeaders.TraceState, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsAllowedRelayRequestHeader(string? name)
    {
        return IsAllowedRequestHeader(name) || IsTraceHeader(name);
    }

    /// <summary>
    /// Builds a remote ActivityContext from a single traceparent and an optional tracestate,
    /// matching header names case-insensitively. A second traceparent fails the whole read. A
    /// repeated or malformed tracestate is only dropped, and the traceparent is still used.
    /// </summary>
    public static bool TryReadTraceContext(
        IEnumerable<KeyValuePair<string, string>>? headers,
        out ActivityContext context)
    {
        context = default;
        if (headers is null)
        {
            return false;
        }
        string? traceParent = null;
        string? traceState = null;
        var traceParentCount = 0;
        var traceStateCount = 0;
        var headerCount = 0;
        foreach (var (key, value) in headers)
        {
            if (++headerCount > RelayInstallationIdentityLength)
            {
                return false;
            }
            if (string.Equals(key, RelayHeaders.TraceParent, StringComparison.OrdinalIgnoreCase))
            {
                if (++traceParentCount > 1)
                {
                    return false;
                }
                traceParent = value;
            }
            else if (string.Equals(key, RelayHeaders.TraceState, StringComparison.OrdinalIgnoreCase))
            {
                traceStateCount++;

                traceState = value;
            }
        }
        // Only a 55-character value starting with version '00-' reaches ActivityContext.TryParse,
        // which parses the trace ID, span ID and flags.
        if (traceParent is null
            || traceParent.Length != RelayLimits.TraceParentCharacters
            || !traceParent.StartsWith("00-", StringComparison.Ordinal))
        {
            return false;
        }
        // Zero or several tracestate headers, or an invalid one, leave the context without trace
        // state.
        if (traceStateCount != 1 || !IsValidTraceState(traceState))
        {
            traceState = null;
        }
        return ActivityContext.TryParse(traceParent, traceState, isRemote: true, out context);
    }

    public static bool TryReadFrameTraceContext(ReqFrame frame, out ActivityContext context)
    {
        return TryReadTraceContext(FrameTraceHeaders(frame), out context);
    }

    /// <summary>
    /// The frame's trace fields count as headers alongside its dictionary, so 31 dictionary entries
    /// plus both trace fields make 33 and exceed the 32-header limit.
    /// </summary>
    public static bool AreFrameHeadersBounded(ReqFrame frame)
    {
        return AreHeadersBounded((frame.headers ?? Enumerable.Empty<KeyValuePair<string, string>>()).Concat(FrameTraceHeaders(frame)));
    }

    /// <summary>
    /// A lazy iterator that yields only the trace fields that are set, under the names
    /// TryReadTraceContext looks for.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> FrameTraceHeaders(ReqFrame frame)
    {
        if (frame.traceparent is not null)
        {
            yield return new KeyValuePair<string, string>(RelayHeaders.TraceParent, frame.traceparent);
        }
        if (frame.tracestate is not null)
        {
            yield return new KeyValuePair<string, string>(RelayHeaders.TraceState, frame.tracestate);
        }
    }

    /// <summary>
    /// Accepts at most 512 characters and 32 comma-separated members, each 'key=value' after
    /// trimming spaces and tabs, with unique keys. An empty member, as in 'a=1,,b=2', has no '=' at
    /// index 1 or later and fails.
    /// </summary>
    public static bool IsValidTraceState(string? value)
    {
        if (value is null || value.Length is < 1 or > RelayLimits.TraceStateCharacters)
        {
            return false;
        }
        var members = value.Split(',');
        if (members.Length > RelayLimits.TraceStateMembers)
        {
            return false;
        }
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var untrimmedMember in members)
        {
            var member = untrimmedMember.Trim(' ', '\t');
            var separator = member.IndexOf('=');
            if (separator < 1)
            {
                return false;
            }
            var key = member[..separator];
            var memberValue = member[(separator + 1)..];
            // Keys may be up to 256 characters long; values must be 1 to 256 characters and must
            // not end in a space.
            if (key.Length > 256 || !keys.Add(key) || memberValue.Length is < 1 or > 256
                || memberValue[^1] == ' ')
            {
                return false;
            }
            foreach (var character in memberValue)
            {
                // Value characters must be printable ASCII from space to '~', excluding ',' and
                // '='.
                if (character is < ' ' or > '~' or ',' or '=')
                {
                    return false;
                }
            }
            // A key is either a simple key starting with a lowercase letter, or tenant@system. The
            // tenant has 1-241 characters, and the system has 1-14 characters starting with a
            // lowercase letter. For example, 'vendor@sys=1' passes, while 'a@b@c=1' fails.
            var components = key.Split('@');
            if (components.Length > 2)
            {
                return false;
            }
            if (components.Length == 1)
            {
                if (key[0] is < 'a' or > 'z')
                {
                    return false;
                }
            }
            else if (components[0].Length is < 1 or > 241
                || components[1].Length is < 1 or > 14
                || !char.IsAsciiLetterOrDigit(components[0][0])
                || components[1][0] is < 'a' or > 'z')
            {
                return false;
            }
            // Every key character in both parts must be a lowercase letter, a digit, '_', '-', '*'
            // or '/'.
            foreach (var component in components)
            {
                foreach (var character in component)
                {
                    if (character is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-' or '*' or '/'))
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the input unchanged when it is 1 to 64 characters of ASCII letters, digits, ':', '_'
    /// or '-'. Anything else, including null or empty input, yields the placeholder '-'.
    /// </summary>
    public static string SanitizeRequestId(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > RelayLimits.RequestIdCharacters)
        {
            return "-";
        }
        foreach (var character in value)
        {
            if (!char.IsAsciiLetterOrDigit(character) && character is not (':' or '_' or '-'))
            {
                return "-";
            }
        }
        return value;
    }

    /// <summary>
    /// Null counts as bounded. Otherwise the check rejects more than 32 pairs, an empty or
    /// over-128-character name, a value over 8,192 characters, or a running UTF-8 total above
    /// 16,384 bytes. For example, two pairs with a 10-character name and an 8,000-character ASCII
    /// value total 16,020 bytes, and a third such pair fails.
    /// </summary>
    public static bool AreHeadersBounded(IEnumerable<KeyValuePair<string, string>>? headers)
    {
        if (headers is null)
        {
            return true;
        }
        var count = 0;
        var bytes = 0;
        foreach (var (name, value) in headers)
        {
            count++;
            if (count > RelayLimits.HeaderCount
                || name.Length is > RelayLimits.HeaderNameCharacters or 0
                || value.Length > RelayLimits.HeaderValueCharacters)
            {
                return false;
            }
            bytes += Encoding.UTF8.GetByteCount(name) + Encoding.UTF8.GetByteCount(value);
            if (bytes > RelayLimits.HeaderBytes)
            {
                return false;
            }
        }
        return true;
    }
}
