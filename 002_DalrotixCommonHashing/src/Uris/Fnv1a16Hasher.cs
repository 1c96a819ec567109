/*
 * Computes a 16-bit FNV-1a hash: each byte is XOR-ed into the state, then the state is multiplied
 * by Prime, and all arithmetic wraps to 16 bits. The char overload feeds ASCII chars in as single
 * bytes and every other char as its UTF-8 bytes.
 */
using System;
using System.Text;

namespace Dalrotix.Common.Hashing.Uris
{
    /// <summary>
    /// Super-fast 16-bit FNV-1a hash implementation
    /// </summary>
    public class Fnv1a16Hasher : ITextSequenceHasher<ushort>
    {
        // 16-bit constants derived from the 32-bit FNV constants
        const ushort Offset = 33052;               // upper 16 bits of 2166136261
        const ushort Prime = 403;                // 16777619 mod 2^16

        public ushort ComputeHash(ReadOnlySpan<byte> data)
        {
            // Empty input returns Offset unchanged.
            ushort hash = Offset;
            int i = 0;
            int length = data.Length;
            
            // Unroll loop for speed (process 4 bytes at a time when possible)
            for (; i <= length - 4; i += 4)
            {
                // The four-way unrolling keeps the byte order, so the result is the same as the
                // plain loop below; for example, 6 bytes take one unrolled pass over bytes 0-3 and
                // then two single steps.
                hash ^= data[i];
                hash *= Prime;
                
                hash ^= data[i + 1];
                hash *= Prime;
                
                hash ^= data[i + 2];
                hash *= Prime;
                
                hash ^= data[i + 3];
                hash *= Prime;
            }
            
            // Process remaining bytes
            for (; i < length; i++)
            {
                hash ^= data[i];
                hash *= Prime;
            }
            
            return hash;
        }

        public ushort ComputeHash(ReadOnlySpan<char> text)
        {
            ushort hash = Offset;
            
            // ASCII FAST PATH
            foreach (char c in text)
            {
                if (c <= 127)
                {
                    hash ^= (byte)c;
                    hash *= Prime;
                }
                else
                {
                    // NON-ASCII SLOW PATH - encode to UTF8
                    Span<byte> utf8 = stackalloc byte[4];
                    // Each char is encoded on its own, so for text with no surrogate chars the
                    // result equals the byte overload applied to the text's UTF-8 encoding. A
                    // single char encodes to at most 3 bytes, which fits the 4-byte buffer.
                    int bytesWritten = Encoding.UTF8.GetBytes(
                        System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(in c, 1), utf8);
                    
                    for (int i = 0; i < bytesWritten; i++)
                    {
                        hash ^= utf8[i];
                        hash *= Prime;
                    }
                }
            }
            
            return hash;
        }
        
        public ushort ComputeHash(string segment)
        {
            return ComputeHash(segment.AsSpan());
        }
    }
    
    
}
