/*
 * Converts an AxeResult to and from JSON text, optionally passing that text through BZip2 string
 * compression, so a round trip needs the same compress flag on both calls.
 */
using Dalrotix.Core.IO;
using Dalrotix.Json;

namespace Dalrotix.Core.Axe;

internal static class AxeParser
{
    public static AxeResult Parse(string axeResult, bool compress)
    {
        if (!compress)
        {
            return JsonHelper.Deserialize<AxeResult>(axeResult.AsMemory());
        }

        return JsonHelper.Deserialize<AxeResult>(StringCompressor.FromBZip2(axeResult).AsMemory());
    }

    public static string Stringify(AxeResult axeResult, bool compress)
    {
        var serialised = JsonHelper.Serialize(axeResult);

        if (false == compress)
        {
            return serialised;
        }

        return StringCompressor.ToBZip2(serialised);
    }
}
