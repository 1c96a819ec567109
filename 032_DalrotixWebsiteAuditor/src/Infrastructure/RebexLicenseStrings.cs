/*
 * Builds one 73-character string when the type initializes and interns it. WriteHead decodes 43
 * head table entries into indices 0–42, and WriteTail decodes 30 tail entries into indices 43–72.
 * Each part runs its own 32-bit state and writes to a permuted position.
 */
namespace Dalrotix.WebsiteAuditor.Infrastructure;

internal static class RebexLicenseStrings
{
    internal static readonly string Key = CreateKey();

    private static string CreateKey()
    {
        // The head and tail ranges don't overlap, so the order of the two calls doesn't affect the
        // result.
        return string.Intern(string.Create(73, 0, (span, _) =>
        {
            WriteHead(span);
            WriteTail(span);
        }));
    }

    private static void WriteTail(Span<char> target)
    {
        ReadOnlySpan<uint> p0 = KeyData.TailValues();
        ReadOnlySpan<uint> p1 = KeyData.TailMask();
        uint state = 4009573020u;
        for (var i = 0; i < 30; i++)
        {
            // Unchecked arithmetic wraps modulo 2^32. This state never depends on decoded values.
            state = unchecked(state * 93573255u + 2088589099u);
            uint codePoint = p0[i] ^ state ^ p1[i];
            // 11 is coprime to 30, so every tail index is written exactly once: i=0 gives 48, i=1
            // gives 59.
            target[43 + (5 + i * 11) % 30] = (char)codePoint;
        }

    }

    private static void WriteHead(Span<char> target)
    {
        ReadOnlySpan<uint> p0 = KeyData.HeadValues();
        ReadOnlySpan<uint> p1 = KeyData.HeadMask();
        uint state = 3242109870u;
        for (var i = 0; i < 43; i++)
        {
            state = unchecked(state + 2636599531u);
            uint codePoint = unchecked(p0[i] - state - p1[i]) & 0xffffu;
            // Feeding each decoded character back into the state makes every later head character
            // depend on all earlier ones.
            state = unchecked((state ^ codePoint) * 2424006071u);
            // 19 is coprime to 43, so all 43 indices are covered: i=0 gives 25, i=1 gives 44 mod
            // 43 = 1.
            target[(25 + i * 19) % 43] = (char)codePoint;
        }
    }

    /// <summary>
    /// The table lengths must equal the loop counts, 43 and 30, or indexing throws.
    /// </summary>
    private static class KeyData
    {
        internal static ReadOnlySpan<uint> TailValues() => new uint[30];

        internal static ReadOnlySpan<uint> TailMask() => new uint[30];

        internal static ReadOnlySpan<uint> HeadValues() => new uint[43];

        internal static ReadOnlySpan<uint> HeadMask() => new uint[43];
    }
}
