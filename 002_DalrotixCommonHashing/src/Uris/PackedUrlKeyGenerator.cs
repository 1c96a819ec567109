/*
 * Packs a URL into a 64-bit key made of 16-bit slots. The host's hash goes in the highest slot,
 * then one slot per leading path segment, and a last slot hashes the overflow segments together
 * with the canonicalized query. Each part is UTF-8 encoded into a pooled byte array and hashed by
 * the injected ITextSequenceHasher<ushort>.
 */
using System;
using System.Buffers;
using System.Text;

namespace Dalrotix.Common.Hashing.Uris
{
    public class PackedUrlKeyGenerator
    {
        private readonly ITextSequenceHasher<ushort> _hasher;
        private readonly int _maxSegments;
        private readonly int _bitsPerSlot;
        private readonly int _totalSlots;

        public PackedUrlKeyGenerator(ITextSequenceHasher<ushort> hasher, int maxSegments = 2)
        {
            _totalSlots = maxSegments + 2;
            _bitsPerSlot = 16;

            // Slots are fixed at 16 bits, so a maxSegments above 2 overflows 64 bits and throws.
            // With 2, the host, the two segments and the tail take bits 63-48, 47-32, 31-16 and
            // 15-0.
            if ((_totalSlots * _bitsPerSlot) > 64)
            {
                throw new ArgumentOutOfRangeException(nameof(maxSegments), 
                    $"With {maxSegments} segments, {(_totalSlots * _bitsPerSlot)}-bit slots exceed 64 bits.");
            }
            
            _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
            _maxSegments = maxSegments;

        }
        
        public ulong ComputePackedKey(string url)
        {
            // Throws UriFormatException when the string is not an absolute URI. uri.Host leaves
            // out the scheme and port, so URLs that differ only in those share the same host slot.
            var uri = new Uri(url);
            
            ulong packedKey = 0;
            
            // Filling starts at the top of the used width. With maxSegments 1 the shift starts at
            // 48, so the upper 16 bits of the key stay zero.
            int shift = _totalSlots * _bitsPerSlot;
            
            // Slot 0: HOST
            shift -= _bitsPerSlot;
            // Use ArrayPool for host bytes
            var hostBytesArray = ArrayPool<byte>.Shared.Rent(uri.Host.Length * 4);
            try
            {
                int hostByteCount = Encoding.UTF8.GetBytes(uri.Host, 0, uri.Host.Length, hostBytesArray, 0);
    
                ushort hostHash = _hasher.ComputeHash(new ReadOnlySpan<byte>(hostBytesArray, 0, hostByteCount));
                packedKey |= ((ulong)hostHash << shift);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(hostBytesArray);  // ELIMINATES STRING ALLOC
            }
            
            // Slots 1..N: PATH SEGMENTS (cap at maxSegments)
            var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            // The split drops empty segments from repeated slashes, so '/a//b/' yields 'a' and
            // 'b'. Only the first maxSegments lengths size the shared buffer, at 4 bytes per char
            // and never below 256.
            var maxSegmentLength = 0;
            for (int i = 0; i < _maxSegments && i < segments.Length; i++)
                maxSegmentLength = Math.Max(maxSegmentLength, segments[i].Length);
            var segmentBytesArray = ArrayPool<byte>.Shared.Rent(Math.Max(256, maxSegmentLength * 4));
            try
            {
                for (int i = 0; i < _maxSegments; i++)
                {
                    shift -= _bitsPerSlot;
    
                    if (i < segments.Length)
                    {
                        var segBytesCount = Encoding.UTF8.GetBytes(segments[i], 0, segments[i].Length, segmentBytesArray, 0);
                        ushort segHash = _hasher.ComputeHash(new ReadOnlySpan<byte>(segmentBytesArray, 0, segBytesCount));
                        packedKey |= ((ulong)segHash << shift);
                    }
                    else
                    {
                        // A missing segment leaves its slot at zero.
                        packedKey |= ((ulong)0 << shift);
                    }
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(segmentBytesArray);
            }
            
            // Final slot: TAIL (overflow path + query)
            shift -= _bitsPerSlot;
            
            var tail = new StringBuilder();
            // Overflow segments are joined again with a leading slash: segments a, b, c and d with
            // maxSegments 2 give the tail '/c/d'.
            if (segments.Length > _maxSegments)
            {
                tail.Append("/");
                for (int i = _maxSegments; i < segments.Length; i++)
                {
                    if (i > _maxSegments)
                        tail.Append("/");
                    tail.Append(segments[i]);
                }
            }
            var canonQuery = QueryStringCanon.Canonicalize(uri.Query);
            if (!string.IsNullOrEmpty(canonQuery))
            {
                tail.Append("?");
                tail.Append(canonQuery);
            }
            
            // With no overflow and no query the tail is empty, and its slot holds whatever the
            // hasher returns for zero bytes, which is Offset for Fnv1a16Hasher.
            var tailText = tail.ToString();

            var tailBytesArray = ArrayPool<byte>.Shared.Rent(tailText.Length * 4);
            try
            {
				int tailByteCount = Encoding.UTF8.GetBytes(tailText, 0, tailText.Length, tailBytesArray, 0);
    
				ushort tailHash = _hasher.ComputeHash(new ReadOnlySpan<byte>(tailBytesArray, 0, tailByteCount));
				packedKey |= ((ulong)tailHash << shift);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(tailBytesArray);
            }
            return packedKey;
        }
    }
}
