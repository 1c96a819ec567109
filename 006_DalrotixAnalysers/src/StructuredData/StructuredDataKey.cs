/*
 * Makes and prints 128-bit object keys. NewRandom draws 16 bytes from Random.Shared into two
 * 64-bit halves, and Format writes them back as 32 lowercase hex characters, high half first.
 */
using System;
using System.Buffers.Binary;

namespace Dalrotix.Analysers.StructuredData
{
    internal static class StructuredDataKey
    {
        public static void NewRandom(out ulong high, out ulong low)
        {
            Span<byte> raw = stackalloc byte[16];
            Random.Shared.NextBytes(raw);
            // Byte order on read does not matter for random bytes. Format fixes big-endian order
            // only for the printed text.
            high = BinaryPrimitives.ReadUInt64LittleEndian(raw);
            low = BinaryPrimitives.ReadUInt64LittleEndian(raw.Slice(8));
        }

        public static string Format(ulong high, ulong low)
        {
            Span<byte> raw = stackalloc byte[16];
            BinaryPrimitives.WriteUInt64BigEndian(raw, high);
            BinaryPrimitives.WriteUInt64BigEndian(raw.Slice(8), low);
            return Convert.ToHexStringLower(raw);
        }
    }
}
