using System;

namespace Dalrotix.Common.Hashing.Uris
{
    /// <summary>
    /// Zero-allocation URL key generator using fixed slot layout with overflow handling
    /// </summary>
    public sealed partial class FixedLayoutPackedUrlKeyGenerator
    {
        /// <summary>
        /// Hashes are cast to ushort, so a slot keeps at most 16 bits whatever its width.
        /// </summary>
        private readonly ITextSequenceHasher<ushort> _segmentHasher;
        private readonly int _maxSegments;
        private readonly int _bitsPerSlot;
        private readonly ushort _slotMask;

        public FixedLayoutPackedUrlKeyGenerator(
            ITextSequenceHasher<ushort> segmentHasher,
            int maxSegments = 2)
        {
            _segmentHasher = segmentHasher ?? throw new ArgumentNullException(nameof(segmentHasher));
            _maxSegments = maxSegments;
        
            // Calculate bits per slot: slots = host + segments + tail
            int totalSlots = 1 + _maxSegments + 1;
            // Integer division; with maxSegments 2 there are 4 slots of 16 bits, with 3 there are
            // 5 slots of 12 bits and 4 bits unused.
            _bitsPerSlot = 64 / totalSlots;
        
            // Division rounds down, so this cannot fire; a zero or negative slot count fails
            // earlier with divide by zero or gives odd widths.
            if (_bitsPerSlot * totalSlots > 64)
            {
                throw new ArgumentException($"With {totalSlots} slots, {_bitsPerSlot * totalSlots} bits exceed 64.");
            }
        
            // Create slot mask for safety
            _slotMask = (ushort)((1 << _bitsPerSlot) - 1);
        }

        /// <summary>
        /// Generates a 64-bit key from a URL string by packing hashes of the host,
        /// the leading path segments and the remaining tail into fixed slots.
        /// </summary>
        /// <param name="url">The URL string to hash.</param>
        /// <returns>64-bit packed key of the URL.</returns>
        /// <remarks>
        /// <para>
        /// Performance characteristics:
        /// - Avoids URI parsing for URLs with a scheme via character scanning
        /// - Uses stack allocation for small URL tails
        /// </para>
        /// </remarks>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public ulong ComputeKey(string url)
        {
            var urlSpan = url.AsSpan();
        
            // Locate the host directly without URI object
            var hostStart = GetHostStart(urlSpan);
            // Text with no scheme separator goes to the URI-based fallback.
            if (hostStart == -1)
            {
                return ComputeKeyFallback(url);
            }

            return ComputeKeyFast(urlSpan, hostStart);
        }

        // Helper methods to avoid duplication
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static int GetHostStart(ReadOnlySpan<char> url)
        {
            // Takes the first "://" anywhere, so one inside a query also counts as a scheme end.
            for (int i = 0; i < url.Length - 2; i++)
            {
                if (url[i] == ':' && url[i + 1] == '/' && url[i + 2] == '/')
                {
                    // Host starts right after "://"; userinfo and port stay in the host slice.
                    return i + 3;  // Position after "://"
                }
            }
            return -1;
        }
        
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private ulong ComputeKeyFast(ReadOnlySpan<char> url, int hostStart)
        {
            ulong key = 0;
            // Slots fill from the top bits down; host sits in the highest slot.
            int shift = 64;
    
            // Find authority, path, and query boundaries
            int authorityEnd = url.Length;
            int pathStart = url.Length;     // Default: no path
            int queryStart = url.Length;    // Default: no query
    
            // Find where host ends (first / or ?)
            for (int i = hostStart; i < url.Length; i++)
            {
                // Fragment text after '#' is not split off, so it ends up in the path or tail.
                if (url[i] == '/')
                {
                    authorityEnd = i;
                    pathStart = i;  // Path starts at /
                    break;
                }
                else if (url[i] == '?')
                {
                    authorityEnd = i;
                    queryStart = i;  // No path, query starts at ?
                    break;
                }
            }
    
            // If a path was found, look for ? after it
            if (pathStart < url.Length && queryStart == url.Length)
            {
                for (int i = pathStart; i < url.Length; i++)
                {
                    if (url[i] == '?')
                    {
                        queryStart = i;
                        break;
                    }
                }
            }
    
            // SLOT 0: HOST (always first)
            shift -= _bitsPerSlot;
            // The host is hashed as written, so case differences produce different keys.
            var hostSpan = url.Slice(hostStart, authorityEnd - hostStart);
            var hostHash = ComputeSpanHash(hostSpan);
            key |= ((ulong)hostHash << shift);
    
            // SLOTS 1-N: PATH SEGMENTS
            var pathSpan = (pathStart < queryStart) 
                ? url.Slice(pathStart, queryStart - pathStart)
                : url.Slice(pathStart);  // To end if no query
    
            // Trim leading and trailing /
            pathSpan = pathSpan.Trim('/');
    
            for (int seg = 0; seg < _maxSegments; seg++)
            {
                shift -= _bitsPerSlot;
        
                ushort segmentHash = 0;
                if (!pathSpan.IsEmpty)
                {
                    // Find next segment
                    int nextSlash = pathSpan.IndexOf('/');
                    // With no slash left the whole rest is one segment.
                    if (nextSlash == -1) nextSlash = pathSpan.Length;
            
                    // An empty segment from "//" keeps a zero hash and the span is not advanced,
                    // so every later slot is zero too and the rest lands in the tail.
                    if (nextSlash > 0)
                    {
                        var segment = pathSpan.Slice(0, nextSlash);
                        segmentHash = ComputeSpanHash(segment);
                
                        // Move to next segment
                        if (nextSlash < pathSpan.Length)
                        {
                            pathSpan = pathSpan.Slice(nextSlash + 1);
                        }
                        else
                        {
                            pathSpan = ReadOnlySpan<char>.Empty;
                        }
                    }
                }
        
                // Missing segments leave zero, so short paths fill slots with 0.
                key |= ((ulong)segmentHash << shift);
            }
    
            // FINAL SLOT: TAIL = remaining path + query
            shift -= _bitsPerSlot;
            ushort tailHash = 0;
    
            // Tail is only hashed if path remains after the segment slots or a query exists;
            // otherwise it stays 0.
            if (!pathSpan.IsEmpty || queryStart < url.Length)
            {
                // Compute hash of remaining path + query
                tailHash = ComputeTailHashFast(
                    pathSpan, 
                    queryStart < url.Length ? url.Slice(queryStart) : ReadOnlySpan<char>.Empty);
            }
    
            key |= ((ulong)tailHash << shift);
    
            return key;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static bool IsAscii(ReadOnlySpan<char> text)
        {
            foreach (var ch in text)
            {
                if (ch > 127)
                    return false;
            }
    
            return true;
        }
        
        // === TAIL HASH OPTIMIZED ===
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
private ushort ComputeTailHashFast(ReadOnlySpan<char> remainingPath, ReadOnlySpan<char> query)
{
    // Combine remaining path + query and hash
    int totalLength = 0;
    // A leading '/' is put back so the tail text matches "/rest" form.
    if (!remainingPath.IsEmpty) totalLength += 1 + remainingPath.Length; // '/' + path
    // The query slice already starts with '?', so no separator is added.
    if (!query.IsEmpty) totalLength += query.Length;                     // '?' + query
    
    if (totalLength == 0) return 0;
    
    // Use stack allocation for small tails, heap for large ones
    if (totalLength <= 256)
    {
        // 256 chars is at most 512 bytes of stack.
        Span<char> tempBuffer = stackalloc char[totalLength];
        int pos = 0;
    
        if (!remainingPath.IsEmpty)
        {
            tempBuffer[pos++] = '/';
            remainingPath.CopyTo(tempBuffer.Slice(pos));
            pos += remainingPath.Length;
        }
    
        if (!query.IsEmpty)
        {
            query.CopyTo(tempBuffer.Slice(pos));
            pos += query.Length;
        }
    
        return ComputeSpanHash(tempBuffer.Slice(0, pos));
    }
    else
    {
        // For very large tails, fall back to pooled array
        return ComputeTailHashPooled(remainingPath, query);
    }
}

[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private ushort ComputeTailHashPooled(ReadOnlySpan<char> remainingPath, ReadOnlySpan<char> query)
{
    int totalLength = 0;
    if (!remainingPath.IsEmpty) totalLength += 1 + remainingPath.Length;
    if (!query.IsEmpty) totalLength += query.Length;
    
    // Same layout as the stack path, so both produce identical hashes for equal text.
    var buffer = System.Buffers.ArrayPool<char>.Shared.Rent(totalLength);
    try
    {
        int pos = 0;
        
        if (!remainingPath.IsEmpty)
        {
            buffer[pos++] = '/';
            remainingPath.CopyTo(buffer.AsSpan(pos));
            pos += remainingPath.Length;
        }
        
        if (!query.IsEmpty)
        {
            query.CopyTo(buffer.AsSpan(pos));
            pos += query.Length;
        }
        
        return ComputeSpanHash(buffer.AsSpan(0, pos));
    }
    finally
    {
        System.Buffers.ArrayPool<char>.Shared.Return(buffer);
    }
}

    }
}
