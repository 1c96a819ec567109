// Stands in for ICDPSession.SendForRawResultAsync of the patched PuppeteerSharp build that 043's
// Accessibility/Cdp/AccessibilityCapture was written against (PuppeteerSharp 25.x has no such member):
// the command goes through the served package's SendAsync, and the result object comes back as its raw UTF-8 JSON.
using System.Runtime.InteropServices;
using System.Text.Json;

namespace PuppeteerSharp;

public static class CdpSessionRawResultExtensions
{
    public static async Task<ReadOnlyMemory<byte>> SendForRawResultAsync(this ICDPSession session, string method, object? args = null)
    {
        var result = await session.SendAsync(method, args).ConfigureAwait(false);
        if (result is not { ValueKind: JsonValueKind.Object } element)
        {
            throw new InvalidOperationException($"Chrome sent no result for {method}.");
        }

        return JsonMarshal.GetRawUtf8Value(element).ToArray();
    }
}
