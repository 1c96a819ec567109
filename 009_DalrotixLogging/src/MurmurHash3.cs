/*
 * Computes a seeded 32-bit MurmurHash3 of a byte span, keeping the hash state in seed: each full
 * 4-byte block is mixed in, then the 1 to 3 leftover bytes, then the length, then a final
 * scramble.
 */
namespace Dalrotix.Logging;

using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public static class MurmurHash3
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Hash32(ref ReadOnlySpan<byte> bytes, uint seed)
    {
        ref byte b = ref MemoryMarshal.GetReference(bytes);
        // Points just past the last full block; for 7 bytes that is offset 4, so the loop runs
        // once and offsets 4 to 6 form the tail. Under 4 bytes it is the start of the span, and
        // empty input gets only the length step and the final scramble.
        ref uint u = ref Unsafe.Add(ref Unsafe.As<byte, uint>(ref b), bytes.Length / 4);

        if (bytes.Length >= 4)
        {
            do
            {
                seed = BitOperations.RotateLeft(seed ^ BitOperations.RotateLeft(Unsafe.ReadUnaligned<uint>(ref b) * 3432918353, 15) * 461845907, 13) * 5 - 430675100;
                b = ref Unsafe.Add(ref b, 4);
            } while (Unsafe.IsAddressLessThan(ref Unsafe.As<byte, uint>(ref b), ref u));
        }

        var endCount = bytes.Length & 0x03;

        if (endCount > 0)
        {
            uint end = 0u;
            ref byte tail = ref Unsafe.As<uint, byte>(ref u);

            if (endCount > 2)
                end ^= (uint)Unsafe.Add(ref tail, 2) << 16;
            if (endCount > 1)
                end ^= (uint)Unsafe.Add(ref tail, 1) << 8;
            end ^= tail;

            seed ^= BitOperations.RotateLeft(end * 3432918353, 15) * 461845907;
        }

        seed ^= (uint)bytes.Length;

        seed = (seed ^ seed >> 16) * 0x85ebca6B;
        seed = (seed ^ seed >> 13) * 0xc2b2ae35;

        return seed ^ seed >> 16;
    }
}
