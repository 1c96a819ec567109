/*
 * Serves one client connection by reading its first request line and passing it through a
 * configured upstream proxy, adding a Proxy-Authorization header when the options build one. A
 * CONNECT request is re-sent upstream as a CONNECT, and after a reply whose status line contains
 * "200" the two streams are copied raw in both directions. Any other request runs as two
 * concurrent tasks: a request pump re-frames each request with its body, and a copy loop returns
 * upstream bytes to the client. Each BufferedStreamReader can hold bytes read past a line, and
 * those bytes must be drained to the other side before raw copying starts. The Stream overload
 * takes the upstream connector as a delegate; the TcpClient overload passes ConnectUpstreamAsync.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Serilog;

namespace Dalrotix.Proxy;

internal static class ProxyConnection
{
    private const string ConnectMethod = "CONNECT";
    /// <summary>
    /// Size of the pooled buffer used by each raw copy loop.
    /// </summary>
    private const int BufferSize = 8192;
    /// <summary>
    /// Fixed buffer size of each BufferedStreamReader; lines longer than this are built up over
    /// several reads.
    /// </summary>
    private const int ReadLineBufferSize = 1024;

    private const bool DiagnosticLogging = true;

    /// <summary>
    /// Cuts text at the first '?' or '#' so logged targets leave out query strings and fragments,
    /// e.g. "/a?b=1#x" logs as "/a".
    /// </summary>
    private static string WithoutQuery(string text)
    {
        var cut = text.IndexOfAny(['?', '#']);
        return cut < 0 ? text : text[..cut];
    }

    /// <summary>
    /// Runs the handler on the client's network stream and disposes that stream in the finally
    /// block, whether the handler returns or throws.
    /// </summary>
    public static async Task HandleAsync(
        TcpClient client,
        ProxyServerOptions options,
        ILogger logger,
        CancellationToken ct)
    {
        var clientStream = client.GetStream();
        try
        {
            await HandleAsync(clientStream, options, ConnectUpstreamAsync, logger, ct);
        }
        finally
        {
            await clientStream.DisposeAsync();
        }
    }

    /// <summary>
    /// The NetworkStream owns the socket, so disposing the returned stream closes the connection.
    /// On a connect failure the socket is disposed and the exception rethrown, which the handlers
    /// turn into a 502.
    /// </summary>
    private static async Task<Stream> ConnectUpstreamAsync(
        ProxyServerOptions options, CancellationToken ct)
    {
        var upstreamSocket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            await upstreamSocket.ConnectAsync(options.UpstreamHost, options.UpstreamPort, ct);
            return new NetworkStream(upstreamSocket, ownsSocket: true);
        }
        catch
        {
            upstreamSocket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Splits the request line into at most three parts, so a protocol field with spaces stays
    /// whole; "CONNECT example.com:443 HTTP/1.1" gives method, target and protocol. The same reader
    /// is passed on because it may already hold the headers or body that follow.
    /// </summary>
    internal static async Task HandleAsync(
        Stream clientStream,
        ProxyServerOptions options,
        Func<ProxyServerOptions, CancellationToken, Task<Stream>> connectUpstream,
        ILogger logger,
        CancellationToken ct)
    {
        var bufferedReader = new BufferedStreamReader();
        var requestLine = await bufferedReader.ReadLineAsync(clientStream, ct);
        // Null means the client closed or the read failed before a line ended; empty means a bare
        // CRLF was sent first.
        if (string.IsNullOrEmpty(requestLine))
        {
            logger.Debug("Client sent empty or no request line, closing connection");
            return;
        }

        var parts = requestLine.Split(' ', 3);
        if (parts.Length < 3)
        {
            logger.Warning("Malformed request line: {Line}", WithoutQuery(requestLine));
            return;
        }

        var isConnect = parts[0].Equals(ConnectMethod, StringComparison.OrdinalIgnoreCase);
        logger.Debug("Received request: {Method} {Target} via {Protocol}",
            parts[0], WithoutQuery(parts[1]), parts[2]);

        if (isConnect)
        {
            logger.Debug("Routing to CONNECT tunnel handler");
            await HandleConnectAsync(
                clientStream, requestLine, options, connectUpstream, logger, bufferedReader, ct);
        }
        else
        {
            logger.Debug("Routing to plain HTTP handler");
            await HandlePlainHttpAsync(
                clientStream, requestLine, options, connectUpstream, logger, bufferedReader, ct);
        }
    }

    private static async Task HandleConnectAsync(
        Stream clientStream,
        string requestLine,
        ProxyServerOptions options,
        Func<ProxyServerOptions, CancellationToken, Task<Stream>> connectUpstream,
        ILogger logger,
        BufferedStreamReader bufferedReader,
        CancellationToken ct)
    {
        // The line already split into at least three parts, so index 1 is always present.
        var target = requestLine.Split(' ')[1]; // host:port from CONNECT line
        // The client's CONNECT headers are read and discarded; only Host and the configured auth
        // header go upstream.
        await ReadHeadersAsync(clientStream, bufferedReader, ct);
        logger.Debug("Client headers consumed, connecting to upstream {Host}:{Port}",
            options.UpstreamHost, options.UpstreamPort);

        Stream upstreamStream;
        try
        {
            upstreamStream = await connectUpstream(options, ct);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Failed to connect to upstream {Host}:{Port}",
                options.UpstreamHost, options.UpstreamPort);
            await SendResponseAsync(clientStream, "HTTP/1.1 502 Bad Gateway\r\n\r\n", ct);
            return;
        }

        logger.Debug("Connected to upstream, forwarding CONNECT {Target}", target);
        await using (upstreamStream)
        {
            // Builds a fresh CONNECT head from the original request line, a Host equal to the
            // target and the optional auth header, so none of the client's own headers reach the
            // upstream.
            var sb = new StringBuilder();
            sb.Append(requestLine).Append("\r\n");
            sb.Append("Host: ").Append(target).Append("\r\n");

            var authHeader = options.BuildProxyAuthorizationHeaderValue();
            if (authHeader is not null)
            {
                sb.Append("Proxy-Authorization: ").Append(authHeader).Append("\r\n");
            }

            sb.Append("\r\n");
            await WriteStringAsync(upstreamStream, sb.ToString(), ct);
            logger.Debug("CONNECT request sent to upstream, auth={HasAuth}", authHeader is not null);

            var upstreamReader = new BufferedStreamReader();
            var responseLine = await upstreamReader.ReadLineAsync(upstreamStream, ct);
            // Success is judged only by the text "200" appearing somewhere in the status line;
            // null means the upstream closed or failed before replying.
            if (responseLine is null || !responseLine.Contains("200"))
            {
                logger.Warning("Upstream rejected CONNECT: {Response}", responseLine);
                await SendResponseAsync(clientStream, "HTTP/1.1 502 Bad Gateway\r\n\r\n", ct);
                return;
            }

            logger.Debug("Upstream accepted CONNECT: {Response}", responseLine);
            // The upstream's response headers are consumed so they never reach the client, which
            // gets its own 200 line instead.
            await ReadHeadersAsync(upstreamStream, upstreamReader, ct);
            await SendResponseAsync(clientStream, "HTTP/1.1 200 Connection established\r\n\r\n", ct);

            // Forward any bytes already buffered by either reader into the tunnel.
            await upstreamReader.DrainBufferedAsync(clientStream, ct);
            // Both drains must run before RelayAsync, because the relay reads the raw streams and
            // would skip bytes these readers already hold, such as data the client sent right
            // after its CONNECT headers.
            await bufferedReader.DrainBufferedAsync(upstreamStream, ct);

            logger.Debug("Tunnel established for {Target}, starting relay", target);
            // Runs until either direction ends, then stops the other.
            await RelayAsync(clientStream, upstreamStream, logger, ct);
            logger.Debug("Relay completed for {Target}", target);
        }
    }

    private static async Task HandlePlainHttpAsync(
        Stream clientStream,
        string requestLine,
        ProxyServerOptions options,
        Func<ProxyServerOptions, CancellationToken, Task<Stream>> connectUpstream,
        ILogger logger,
        BufferedStreamReader bufferedReader,
        CancellationToken ct)
    {
        // Only the first request's headers are read here; later requests on the same connection
        // are read by the request pump.
        var clientHeaders = await ReadHeadersAsync(clientStream, bufferedReader, ct);
        logger.Debug("Read {HeaderCount} client headers, connecting to upstream {Host}:{Port}",
            clientHeaders.Count, options.UpstreamHost, options.UpstreamPort);

        Stream upstreamStream;
        try
        {
            upstreamStream = await connectUpstream(options, ct);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Failed to connect to upstream {Host}:{Port}",
                options.UpstreamHost, options.UpstreamPort);
            await SendResponseAsync(clientStream, "HTTP/1.1 502 Bad Gateway\r\n\r\n", ct);
            return;
        }

        logger.Debug("Connected to upstream {Host}:{Port}", options.UpstreamHost, options.UpstreamPort);
        await using (upstreamStream)
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // Dual pump: requests loop and responses relay run independently so idle
            // (keep-alive) and WebSocket upgrade connections cannot deadlock. Whichever
            // side ends first cancels the other; a body error surfaces as a 400.
            var responses = CopyWithCancellationAsync(upstreamStream, clientStream, logger, linked.Token);
            // The pump gets the same reader, since bytes buffered after the headers belong to a
            // body or the next request. The auth header is built once and reused for every request
            // on this connection.
            var requests = ForwardRequestsAsync(
                clientStream, upstreamStream, requestLine, clientHeaders,
                options.BuildProxyAuthorizationHeaderValue(), logger, bufferedReader, linked.Token);

            // If the request pump finishes first its result decides what follows; if the response
            // copy finishes first (upstream closed or failed), the outcome is Ended wherever the
            // pump stood.
            var end = await Task.WhenAny(requests, responses) == requests
                ? await requests
                : RequestStreamEnd.Ended;

            if (end == RequestStreamEnd.CloseRequested)
            {
                // Client asked for Connection: close. Let the final response finish, or stop
                // once the client closes its side.
                await Task.WhenAny(responses, WaitForClientCloseAsync(clientStream, linked.Token));
            }

            // Cancelling the linked source stops whichever task still runs. Both are awaited with
            // cancellation swallowed, so only other exceptions propagate.
            await linked.CancelAsync();
            try { await requests; } catch (OperationCanceledException) { }
            try { await responses; } catch (OperationCanceledException) { }

            // The 400 is written only after the response copy has stopped, so it cannot mix with
            // relayed bytes. It uses the outer token because the linked one is already cancelled.
            if (end == RequestStreamEnd.Rejected)
            {
                await SendResponseAsync(clientStream,
                    "HTTP/1.1 400 Bad Request\r\nConnection: close\r\n" +
                    "Content-Length: 0\r\n\r\n", ct);
            }

            logger.Debug("Relay completed");
        }
    }

    /// <summary>
    /// Reads and discards client bytes until the client closes, the read fails or the token is
    /// cancelled. All three end the task normally, so it never faults inside Task.WhenAny.
    /// </summary>
    private static async Task WaitForClientCloseAsync(Stream clientStream, CancellationToken ct)
    {
        var buffer = new byte[256];
        try
        {
            while (await clientStream.ReadAsync(buffer.AsMemory(), ct) > 0)
            {
                // Keep reading until the client closes.
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
        {
            // Connection closed or torn down.
        }
    }

    /// <summary>
    /// Each loop pass handles one request: framing, head, body, then either returning or reading
    /// the next request from the same reader. The first pass uses the line and headers the caller
    /// already read. The result is Rejected when a request cannot be framed, CloseRequested after a
    /// request asking to close, and Ended otherwise.
    /// </summary>
    private static async Task<RequestStreamEnd> ForwardRequestsAsync(
        Stream clientStream,
        Stream upstreamStream,
        string requestLine,
        List<string> headers,
        string? authHeader,
        ILogger logger,
        BufferedStreamReader bufferedReader,
        CancellationToken ct)
    {
        try
        {
            while (true)
            {
                // A request that cannot be framed is rejected before any of it is written
                // upstream.
                var framing = GetBodyFraming(headers, logger);
                if (framing is null)
                {
                    return RequestStreamEnd.Rejected;
                }

                // A chunked body drops Content-Length from the forwarded head.
                var head = BuildUpstreamRequestHead(
                    requestLine, headers, authHeader, chunked: framing.Value.Kind == BodyKind.Chunked);
                await WriteStringAsync(upstreamStream, head, ct);
                logger.Debug("Request forwarded to upstream: {RequestLine}, auth={HasAuth}",
                    WithoutQuery(requestLine), authHeader is not null);

                // Protocol upgrade (WebSocket, etc.): request framing ends, then the two
                // directions become independent opaque pipes alongside the response relay.
                if (GetHeaderValues(headers, "Upgrade:").Count > 0 ||
                    HasHeaderToken(headers, "Connection:", "upgrade"))
                {
                    // Bytes the reader already holds after the upgrade request's headers are
                    // written upstream first. The copy that follows runs until the client closes
                    // or the token is cancelled.
                    await bufferedReader.DrainBufferedAsync(upstreamStream, ct);
                    await CopyWithCancellationAsync(clientStream, upstreamStream, logger, ct);
                    return RequestStreamEnd.Ended;
                }

                // False means the client stream ended inside the body or the chunk framing was
                // invalid.
                if (!await ForwardRequestBodyAsync(clientStream, upstreamStream, framing.Value, logger, bufferedReader, ct))
                {
                    return RequestStreamEnd.Ended; // body truncated
                }

                // Close is checked only after the body is forwarded, so the last request reaches
                // the upstream complete.
                if (HasHeaderToken(headers, "Connection:", "close") ||
                    HasHeaderToken(headers, "Proxy-Connection:", "close"))
                {
                    return RequestStreamEnd.CloseRequested;
                }

                // Blank lines between requests are skipped; null means the client closed, which
                // ends the pump normally.
                var nextLine = await bufferedReader.ReadLineAsync(clientStream, ct);
                while (nextLine is not null && nextLine.Length == 0)
                {
                    nextLine = await bufferedReader.ReadLineAsync(clientStream, ct); // tolerate stray CRLF
                }

                if (nextLine is null)
                {
                    return RequestStreamEnd.Ended;
                }

                requestLine = nextLine;
                headers = await ReadHeadersAsync(clientStream, bufferedReader, ct);
            }
        }
        catch (IOException)
        {
            // I/O and socket errors end the pump as Ended; cancellation is not caught here and
            // reaches the caller, which swallows it.
            logger.Debug("IOException while forwarding requests (connection reset)");
            return RequestStreamEnd.Ended;
        }
        catch (SocketException)
        {
            logger.Debug("SocketException while forwarding requests (connection reset)");
            return RequestStreamEnd.Ended;
        }
    }

    /// <summary>
    /// Every client Proxy-Authorization line is dropped and only the configured one is added, after
    /// the remaining headers. Connection and Proxy-Connection headers are forwarded unchanged.
    /// </summary>
    private static string BuildUpstreamRequestHead(
        string requestLine, List<string> headers, string? authHeader, bool chunked)
    {
        var sb = new StringBuilder();
        sb.Append(requestLine).Append("\r\n");
        foreach (var header in headers)
        {
            if (header.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (chunked && header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
            {
                continue; // Transfer-Encoding: chunked takes precedence
            }

            sb.Append(header).Append("\r\n");
        }

        if (authHeader is not null)
        {
            sb.Append("Proxy-Authorization: ").Append(authHeader).Append("\r\n");
        }

        sb.Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Transfer-Encoding wins over Content-Length. All its values are joined and split on commas,
    /// and the last token must be "chunked": "gzip, chunked" gives Chunked, while "chunked, gzip"
    /// is rejected. With neither header the body is None. Content-Length values must be textually
    /// identical, and NumberStyles.None rejects signs and inner whitespace: "10" twice is accepted,
    /// but "10" with "010", or "+5", returns null. Values beyond long's range also fail to parse.
    /// </summary>
    private static BodyFraming? GetBodyFraming(List<string> headers, ILogger logger)
    {
        var transferEncodings = GetHeaderValues(headers, "Transfer-Encoding:");
        if (transferEncodings.Count > 0)
        {
            var tokens = string.Join(',', transferEncodings)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // No tokens means a Transfer-Encoding header was present with an empty value.
            if (tokens.Length == 0 || !tokens[^1].Equals("chunked", StringComparison.OrdinalIgnoreCase))
            {
                logger.Warning("Request Transfer-Encoding {TransferEncoding} cannot be framed, rejecting",
                    string.Join(',', tokens));
                return null;
            }

            return new BodyFraming(BodyKind.Chunked, 0);
        }

        var contentLengths = GetHeaderValues(headers, "Content-Length:");
        if (contentLengths.Count == 0)
        {
            return new BodyFraming(BodyKind.None, 0);
        }

        if (contentLengths.Distinct(StringComparer.Ordinal).Count() != 1
            || !long.TryParse(contentLengths[0], NumberStyles.None, CultureInfo.InvariantCulture, out var length))
        {
            logger.Warning("Request Content-Length {ContentLength} is invalid, rejecting",
                string.Join(',', contentLengths));
            return null;
        }

        return new BodyFraming(BodyKind.ContentLength, length);
    }

    private static Task<bool> ForwardRequestBodyAsync(
        Stream clientStream,
        Stream upstreamStream,
        BodyFraming framing,
        ILogger logger,
        BufferedStreamReader reader,
        CancellationToken ct)
    {
        // None completes at once with true, so a request without a body goes straight to the close
        // check and the next request.
        return framing.Kind switch
        {
            BodyKind.ContentLength => reader.CopyExactlyAsync(clientStream, upstreamStream, framing.Length, ct),
            BodyKind.Chunked => ForwardChunkedBodyAsync(clientStream, upstreamStream, logger, reader, ct),
            _ => Task.FromResult(true),
        };
    }

    // Splice a chunked request body through, stopping at the terminating chunk. Returns false
    // when the body is truncated or the chunk framing is corrupt.
    private static async Task<bool> ForwardChunkedBodyAsync(
        Stream clientStream, Stream upstreamStream, ILogger logger,
        BufferedStreamReader reader, CancellationToken ct)
    {
        // Each pass forwards one chunk: its size line, exactly that many data bytes, then the CRLF
        // that ends it.
        while (true)
        {
            var sizeLine = await reader.ReadLineAsync(clientStream, ct);
            if (sizeLine is null)
            {
                return false;
            }

            // Extensions after ';' are ignored when parsing but kept in the forwarded size line;
            // "1a;x=y" parses as 26. A hex value with the top bit set, such as "8000000000000000",
            // parses as a negative long and is rejected.
            var sizeText = sizeLine.Split(';', 2)[0].Trim();
            if (!long.TryParse(sizeText, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var size)
                || size < 0)
            {
                logger.Warning("Request chunk size {ChunkSize} is invalid, closing connection", sizeText);
                return false;
            }

            await WriteStringAsync(upstreamStream, sizeLine + "\r\n", ct);

            if (size == 0)
            {
                // Last chunk: drain and forward the trailer section.
                string? trailer;
                // Trailer lines are forwarded until an empty one, which is also forwarded as the
                // closing CRLF of the body.
                do
                {
                    trailer = await reader.ReadLineAsync(clientStream, ct);
                    if (trailer is null)
                    {
                        return false; // truncated trailer
                    }

                    await WriteStringAsync(upstreamStream, trailer + "\r\n", ct);
                }
                while (trailer.Length > 0);
                return true;
            }

            // The copy uses bytes already in the reader's buffer before reading the stream.
            if (!await reader.CopyExactlyAsync(clientStream, upstreamStream, size, ct))
            {
                return false; // truncated chunk
            }

            var dataLine = await reader.ReadLineAsync(clientStream, ct);
            // After the data the next line must be empty; any extra bytes before the CRLF count as
            // corrupt framing.
            if (dataLine is null || dataLine.Length > 0)
            {
                return false; // missing/invalid chunk terminator
            }

            await WriteStringAsync(upstreamStream, "\r\n", ct);
        }
    }

    /// <summary>
    /// Matching is by prefix, and the name includes its colon, so "Upgrade:" does not match
    /// "Upgrade-Insecure-Requests: 1". Each matching line gives one trimmed value, which may still
    /// be a comma list.
    /// </summary>
    private static List<string> GetHeaderValues(List<string> headers, string name)
    {
        return headers
            .Where(h => h.StartsWith(name, StringComparison.OrdinalIgnoreCase))
            .Select(h => h[name.Length..].Trim())
            .ToList();
    }

    /// <summary>
    /// Splits each value on commas and compares the tokens without regard to case, so "Connection:
    /// keep-alive, Upgrade" matches "upgrade".
    /// </summary>
    private static bool HasHeaderToken(List<string> headers, string name, string token)
    {
        return GetHeaderValues(headers, name)
            .SelectMany(v => v.Split(',', StringSplitOptions.TrimEntries))
            .Any(v => v.Equals(token, StringComparison.OrdinalIgnoreCase));
    }

    private static async Task RelayAsync(Stream streamA, Stream streamB, ILogger logger, CancellationToken ct)
    {
        logger.Debug("Starting bidirectional relay");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // The first copy to finish cancels the other through the linked token, and both are then
        // awaited.
        var aToB = CopyWithCancellationAsync(streamA, streamB, logger, linked.Token);
        var bToA = CopyWithCancellationAsync(streamB, streamA, logger, linked.Token);

        await Task.WhenAny(aToB, bToA);
        await linked.CancelAsync();

        try { await aToB; } catch (OperationCanceledException) { }
        try { await bToA; } catch (OperationCanceledException) { }

        logger.Debug("Bidirectional relay finished");
    }

    private static async Task CopyWithCancellationAsync(
        Stream source, Stream destination, ILogger logger, CancellationToken ct)
    {
        // A rented array may be longer than requested, so reads are sliced to BufferSize.
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            while (await source.ReadAsync(buffer.AsMemory(0, BufferSize), ct) is > 0 and var bytesRead)
            {
                await destination.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                // Flushing after each write passes small interactive writes on at once instead of
                // holding them in the destination.
                await destination.FlushAsync(ct);
            }
        }
        catch (IOException)
        {
            // Resets end the copy quietly; cancellation still propagates as
            // OperationCanceledException.
            logger.Debug("IOException during relay (connection reset)");
        }
        catch (SocketException)
        {
            logger.Debug("SocketException during relay (connection reset)");
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Lines come back without CR or LF. The list ends at the first empty line, or early at end of
    /// stream or a failed read.
    /// </summary>
    private static async Task<List<string>> ReadHeadersAsync(Stream stream, BufferedStreamReader reader, CancellationToken ct)
    {
        var headers = new List<string>();
        while (true)
        {
            var line = await reader.ReadLineAsync(stream, ct);
            if (string.IsNullOrEmpty(line)) break;
            headers.Add(line);
        }

        return headers;
    }

    private static async Task WriteStringAsync(Stream stream, string data, CancellationToken ct)
    {
        // Latin-1 maps each char to one byte, matching the decoding in ReadLineAsync, so header
        // bytes pass through unchanged.
        var bytes = Encoding.Latin1.GetBytes(data);
        await stream.WriteAsync(bytes, ct);
        await stream.FlushAsync(ct);
    }

    private static Task SendResponseAsync(Stream stream, string response, CancellationToken ct)
    {
        return WriteStringAsync(stream, response, ct);
    }

    /// <summary>
    /// Length is meaningful only when Kind is ContentLength.
    /// </summary>
    private readonly record struct BodyFraming(BodyKind Kind, long Length);

    private enum BodyKind
    {
        None,
        ContentLength,
        Chunked,
    }

    /// <summary>
    /// Tells HandlePlainHttpAsync whether to stop at once, wait for the last response, or send a
    /// 400.
    /// </summary>
    private enum RequestStreamEnd
    {
        Ended,
        CloseRequested,
        Rejected,
    }

    /// <summary>
    /// _bufferOffset and _bufferCount mark the unread bytes in _buffer. Line reads, exact copies
    /// and drains all consume from that same region, so bytes read past a line are never lost
    /// between these calls. There is no locking.
    /// </summary>
    private sealed class BufferedStreamReader
    {
        private readonly byte[] _buffer = new byte[ReadLineBufferSize];
        private int _bufferOffset;
        private int _bufferCount;

        /// <summary>
        /// Scans buffered bytes for LF and returns the text before it with trailing CRs trimmed.
        /// For a buffer holding "GET / HTTP/1.1\r\nHost", LF is at index 15, 16 bytes are consumed,
        /// and "GET / HTTP/1.1" is returned with "Host" left buffered at offset 16. At end of
        /// stream any partial text is returned untrimmed, otherwise null; an IOException also
        /// returns null.
        /// </summary>
        public async Task<string?> ReadLineAsync(Stream stream, CancellationToken ct)
        {
            var sb = new StringBuilder();

            while (true)
            {
                // Check buffer for newline first (fast path — avoids an unnecessary
                // Read/await when the newline is already buffered).
                for (var i = _bufferOffset; i < _bufferOffset + _bufferCount; i++)
                {
                    if (_buffer[i] == (byte)'\n')
                    {
                        var lineLength = i - _bufferOffset;
                        if (lineLength > 0)
                        {
                            sb.Append(Encoding.Latin1.GetString(_buffer, _bufferOffset, lineLength));
                        }

                        var consumed = lineLength + 1; // +1 for \n
                        _bufferOffset += consumed;
                        _bufferCount -= consumed;

                        return sb.ToString().TrimEnd('\r');
                    }
                }

                // With no LF buffered, the leftover bytes move into the builder so the buffer can
                // be refilled from its start.
                if (_bufferCount > 0)
                {
                    sb.Append(Encoding.Latin1.GetString(_buffer, _bufferOffset, _bufferCount));
                    _bufferCount = 0;
                    _bufferOffset = 0;
                }

                int bytesRead;
                try
                {
                    bytesRead = await stream.ReadAsync(_buffer.AsMemory(0, _buffer.Length), ct);
                }
                catch (IOException)
                {
                    return null;
                }

                if (bytesRead == 0)
                {
                    return sb.Length > 0 ? sb.ToString() : null;
                }

                _bufferOffset = 0;
                _bufferCount = bytesRead;
            }
        }

        /// <summary>
        /// Writes any unread bytes to the destination and empties the buffer; it does nothing when
        /// nothing is buffered.
        /// </summary>
        public async Task DrainBufferedAsync(Stream destination, CancellationToken ct)
        {
            if (_bufferCount == 0)
            {
                return;
            }

            await destination.WriteAsync(_buffer.AsMemory(_bufferOffset, _bufferCount), ct);
            await destination.FlushAsync(ct);
            _bufferOffset = 0;
            _bufferCount = 0;
        }

        // Copies exactly `count` bytes from source to destination, re-emitting any buffered
        // bytes first. Returns false when the source ends early.
        public async Task<bool> CopyExactlyAsync(Stream source, Stream destination, long count, CancellationToken ct)
        {
            // Refills only when empty, so buffered bytes go out first. The int cast is safe
            // because take is at most _bufferCount. For count 3000 with 100 buffered, 100 bytes
            // are written, then reads of up to 1024 follow. Returns false when the source ends;
            // bytes already written stay written.
            while (count > 0)
            {
                if (_bufferCount == 0)
                {
                    var read = await source.ReadAsync(_buffer.AsMemory(0, _buffer.Length), ct);
                    if (read == 0)
                    {
                        return false;
                    }

                    _bufferOffset = 0;
                    _bufferCount = read;
                }

                var take = (int)Math.Min(count, _bufferCount);
                await destination.WriteAsync(_buffer.AsMemory(_bufferOffset, take), ct);
                _bufferOffset += take;
                _bufferCount -= take;
                count -= take;
            }

            // A single flush at the end covers every write of the copied range.
            await destination.FlushAsync(ct);
            return true;
        }
    }
}
