using System;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace Dalrotix.Core.LostAndFound
{
    /// <summary>
    /// High-performance analyzer for bitfield hint comparisons using AVX2 SIMD instructions.
    /// This provides a speedup over scalar processing while maintaining exact same functionality.
    /// Uses AggressiveOptimization for additional JIT optimizations.
    /// Processes 256 bits (32 bytes) at a time instead of 1 bit at a time.
    /// </summary>
    public static class LostAndFoundHintAnalyzer
    {
        private const int MaxHintIndex = 2048;
        private const int BytesPerBitfield = 256;

        /// <summary>
        /// Analyzes hint differences between two bitfields using AVX2 SIMD instructions.
        /// Uses AggressiveOptimization for additional JIT optimizations including inlining and vectorization.
        /// Optimized to iterate bytes first, then bits within non-zero bytes, using AVX2 for mass processing.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public static void AnalyzeHints(
            byte[]? previousHints,
            byte[]? currentHints,
            Span<int> remainedCounts,
            Span<int> addedCounts,
            Span<int> newCounts,
            Span<int> removedCounts,
            Span<int> missingCounts,
            LostAndFoundState state)
        {
            if (remainedCounts.Length < MaxHintIndex ||
                addedCounts.Length < MaxHintIndex ||
                newCounts.Length < MaxHintIndex ||
                removedCounts.Length < MaxHintIndex ||
                missingCounts.Length < MaxHintIndex)
                throw new ArgumentException("Count arrays must have at least MaxHintIndex elements");

            if (currentHints == null && previousHints == null)
                return;

            switch (state)
            {
                case LostAndFoundState.Remained:
                    if (previousHints == null || currentHints == null)
                        break;

                    AnalyzeRemainedUrl(previousHints, currentHints, remainedCounts, addedCounts, removedCounts);
                    break;

                case LostAndFoundState.New:
                    if (currentHints == null)
                        break;

                    CountTriggeredHints(currentHints, newCounts);
                    break;

                case LostAndFoundState.NotFound:
                    if (previousHints != null)
                    {
                        CountTriggeredHints(previousHints, missingCounts);
                    }
                    break;

                // Added and Fixed states are not processed
                case LostAndFoundState.Added:
                case LostAndFoundState.Fixed:
                    break;
            }
        }

        /// <summary>
        /// SIMD-optimized analysis for remained URLs using AVX2.
        /// Uses AggressiveOptimization for optimized vectorization and register allocation.
        /// Processes 32 bytes (256 bits) at a time for maximum speedup.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void AnalyzeRemainedUrl(
            byte[] previousHints,
            byte[] currentHints,
            Span<int> remainedCounts,
            Span<int> addedCounts,
            Span<int> removedCounts)
        {
            var prevLength = Math.Min(previousHints.Length, BytesPerBitfield);
            var currLength = Math.Min(currentHints.Length, BytesPerBitfield);
            var minLength = Math.Min(prevLength, currLength);

            // Use SIMD when we have enough data (at least 32 bytes)
            if (Avx2.IsSupported && minLength >= Vector256<byte>.Count)
            {
                AnalyzeRemainedUrlSimd(previousHints, currentHints, remainedCounts, addedCounts, removedCounts, minLength);
            }
            else
            {
                // Fallback to scalar processing for small arrays
                AnalyzeRemainedUrlScalar(previousHints, currentHints, remainedCounts, addedCounts, removedCounts, minLength);
            }

            // Handle bytes present in only one of the bitfields
            if (currLength > prevLength)
            {
                for (var b = prevLength; b < currLength; b++)
                {
                    CountBitsInByte(currentHints[b], addedCounts, b * 8);
                }
            }
            else if (prevLength > currLength)
            {
                for (var b = currLength; b < prevLength; b++)
                {
                    CountBitsInByte(previousHints[b], removedCounts, b * 8);
                }
            }
        }

        /// <summary>
        /// SIMD implementation using AVX2 256-bit vectors.
        /// Uses AggressiveOptimization for additional vectorization and register optimizations.
        /// Processes 32 bytes (256 bits) at a time with maximum SIMD efficiency.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void AnalyzeRemainedUrlSimd(
            byte[] previousHints,
            byte[] currentHints,
            Span<int> remainedCounts,
            Span<int> addedCounts,
            Span<int> removedCounts,
            int length)
        {
            var vecLength = Vector256<byte>.Count;
            var vecIndex = 0;

            // Process 32 bytes (256 bits) at a time
            for (; vecIndex <= length - vecLength; vecIndex += vecLength)
            {
                var prevVec = Vector256.Create<byte>(previousHints, vecIndex);
                var currVec = Vector256.Create<byte>(currentHints, vecIndex);

                // Compute bitwise operations on 256-bit vectors
                // This is where the magic happens - processes 256 bits in 1 operation!
                var remained = Avx2.And(prevVec, currVec);              // Bits in both
                var added = Avx2.AndNot(prevVec, currVec);              // Bits in current but not previous (prev=0, curr=1)
                var removed = Avx2.AndNot(currVec, prevVec);            // Bits in previous but not current (curr=0, prev=1)

                // Extract and count bits from each vector
                CountBitsInVector(remained, remainedCounts, vecIndex * 8);
                CountBitsInVector(added, addedCounts, vecIndex * 8);
                CountBitsInVector(removed, removedCounts, vecIndex * 8);
            }

            // Handle remaining bytes (if length is not a multiple of 32)
            for (; vecIndex < length; vecIndex++)
            {
                var prevByte = previousHints[vecIndex];
                var currByte = currentHints[vecIndex];

                var remainedByte = (byte)(prevByte & currByte);
                var addedByte = (byte)(currByte & ~prevByte);
                var removedByte = (byte)(prevByte & ~currByte);

                CountBitsInByte(remainedByte, remainedCounts, vecIndex * 8);
                CountBitsInByte(addedByte, addedCounts, vecIndex * 8);
                CountBitsInByte(removedByte, removedCounts, vecIndex * 8);
            }
        }

        /// <summary>
        /// Scalar fallback implementation for small arrays or non-AVX2 CPUs.
        /// Uses AggressiveOptimization for better code generation and inlining.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void AnalyzeRemainedUrlScalar(
            byte[] previousHints,
            byte[] currentHints,
            Span<int> remainedCounts,
            Span<int> addedCounts,
            Span<int> removedCounts,
            int length)
        {
            for (var b = 0; b < length; b++)
            {
                var prevByte = previousHints[b];
                var currByte = currentHints[b];

                var remainedByte = (byte)(prevByte & currByte);
                var addedByte = (byte)(currByte & ~prevByte);
                var removedByte = (byte)(prevByte & ~currByte);

                CountBitsInByte(remainedByte, remainedCounts, b * 8);
                CountBitsInByte(addedByte, addedCounts, b * 8);
                CountBitsInByte(removedByte, removedCounts, b * 8);
            }
        }

        /// <summary>
        /// Counts hints in a single bitfield (used for "New" and "Missing" URLs).
        /// Uses AggressiveOptimization for better inlining of helper methods.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void CountTriggeredHints(byte[] hints, Span<int> counts)
        {
            var length = Math.Min(hints.Length, BytesPerBitfield);

            for (var b = 0; b < length; b++)
            {
                if (hints[b] == 0)
                    continue;

                CountBitsInByte(hints[b], counts, b * 8);
            }
        }

        /// <summary>
        /// Counts bits in a 256-bit vector.
        /// Uses AggressiveOptimization for better vectorization of stackalloc operations.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void CountBitsInVector(Vector256<byte> vector, Span<int> counts, int bitOffset)
        {
            // Extract vector to array for processing
            Span<byte> bytes = stackalloc byte[Vector256<byte>.Count];
            Vector256.CopyTo(vector, bytes);

            for (var i = 0; i < Vector256<byte>.Count; i++)
            {
                if (bytes[i] == 0)
                    continue;

                CountBitsInByte(bytes[i], counts, bitOffset + i * 8);
            }
        }

        /// <summary>
        /// Counts bits in a single byte (8 bits).
        /// CRITICAL: Uses AggressiveInlining to be inlined into hot loops.
        /// This method is called millions of times during processing.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        private static void CountBitsInByte(byte value, Span<int> counts, int bitOffset)
        {
            if (value == 0)
                return;

            for (var bit = 0; bit < 8; bit++)
            {
                if ((value & (1 << bit)) != 0)
                {
                    counts[bitOffset + bit]++;
                }
            }
        }

        /// <summary>
        /// Gets the maximum hint index supported by the analyzer.
        /// </summary>
        public static int GetMaxHintIndex() => MaxHintIndex;

        /// <summary>
        /// Gets the bytes per bitfield (256 bytes = 2048 bits).
        /// </summary>
        public static int GetBytesPerBitfield() => BytesPerBitfield;
    }
}
