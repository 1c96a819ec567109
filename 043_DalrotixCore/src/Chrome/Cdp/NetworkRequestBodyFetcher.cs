/*
 * Fetches a recorded response body over a CDP session with Network.getResponseBody and returns it
 * as bytes or as text. Both public methods go through GetBodyAsync, which yields the JSON "body"
 * element and whether CDP flagged it as base64. Bytes are decoded from base64 or taken as the
 * UTF-8 of a string body, while text is refused for base64 bodies. NetworkEnableParameters holds
 * buffer limits shaped as Network.enable parameters.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using PuppeteerSharp;

namespace Dalrotix.Core.Chrome.Cdp;

/// <summary>
/// Fetches CDP response bodies for recorded requests by request id.
/// </summary>
public sealed class NetworkRequestBodyFetcher
{
    public NetworkRequestBodyFetcher(ICDPSession client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public const int MaxResourceBufferSize = 25000000;

    public static readonly object NetworkEnableParameters = new
    {
        maxTotalBufferSize = 50000000,
        maxResourceBufferSize = MaxResourceBufferSize,
        maxPostDataSize = 65536
    };

    public async Task<byte[]?> GetResponseBytesAsync(string requestId)
    {
        var (text, base64) = await GetBodyAsync(requestId).ConfigureAwait(false);
        if (text is null)
            return null;

        if (base64)
            return text.Value.TryGetBytesFromBase64(out var bytes) ? bytes : null;

        // A JSON string body is unescaped straight from its raw UTF-8, so it is never turned into
        // a .NET string and encoded back.
        return text.Value.ValueKind == JsonValueKind.String
            ? UnescapeToUtf8(text.Value)
            : Encoding.UTF8.GetBytes(text.Value.GetString() ?? "");
    }

    private static byte[] UnescapeToUtf8(JsonElement text)
    {
        // The raw value still has its quotes and escapes, and the single Read puts the reader on
        // that string token so CopyString can unescape it into the buffer.
        var raw = JsonMarshal.GetRawUtf8Value(text);
        var reader = new Utf8JsonReader(raw);
        reader.Read();

        // Unescaped size <= raw size - 2 (the quotes).
        var buffer = ArrayPool<byte>.Shared.Rent(raw.Length - 2);
        try
        {
            var len = reader.CopyString(buffer);
            return buffer.AsSpan(0, len).ToArray();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    public async Task<(string Text, int Bytes)?> GetResponseTextAsync(string requestId)
    {
        var (text, base64) = await GetBodyAsync(requestId).ConfigureAwait(false);
        // A base64 body is binary, so no text is returned for it.
        if (text is null || base64)
            return null;

        var value = text.Value.GetString() ?? "";
        return (value, Encoding.UTF8.GetByteCount(value));
    }

    private async Task<(JsonElement? text, bool base64)> GetBodyAsync(string requestId)
    {
        if (string.IsNullOrEmpty(requestId))
            return (null, false);

        var result = await _client.SendAsync("Network.getResponseBody", new { requestId }).ConfigureAwait(false);
        if (result is null || result.Value.ValueKind != JsonValueKind.Object ||
            !result.Value.TryGetProperty("body", out var body))
            return (null, false);

        // The body counts as base64 only when base64Encoded is the JSON literal true; a missing or
        // other value means plain text.
        var base64 = result.Value.TryGetProperty("base64Encoded", out var flag) && flag.ValueKind == JsonValueKind.True;
        return (body, base64);
    }

    private readonly ICDPSession _client;
}
