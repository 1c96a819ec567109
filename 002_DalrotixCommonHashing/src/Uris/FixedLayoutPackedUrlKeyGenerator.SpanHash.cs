using System;
using System.Buffers;
using System.Text;

namespace Dalrotix.Common.Hashing.Uris
{
    public sealed partial class FixedLayoutPackedUrlKeyGenerator
    {
        /// <summary>
        /// Hashes the UTF-8 bytes of the text (ASCII text is narrowed char by char, which gives the
        /// same bytes) and keeps the bits of one slot.
        /// </summary>
        private ushort ComputeSpanHash(ReadOnlySpan<char> text)
        {
            if (text.IsEmpty)
            {
                return 0;
            }

            var byteCount = IsAscii(text) ? text.Length : Encoding.UTF8.GetByteCount(text);
            byte[]? rented = null;
            Span<byte> bytes = byteCount <= 512 ? stackalloc byte[byteCount] : (rented = ArrayPool<byte>.Shared.Rent(byteCount)).AsSpan(0, byteCount);
            try
            {
                if (byteCount == text.Length)
                {
                    for (int i = 0; i < text.Length; i++)
                    {
                        bytes[i] = (byte)text[i];
                    }
                }
                else
                {
                    Encoding.UTF8.GetBytes(text, bytes);
                }

                return (ushort)(_segmentHasher.ComputeHash(bytes) & _slotMask);
            }
            finally
            {
                if (rented != null)
                {
                    ArrayPool<byte>.Shared.Return(rented);
                }
            }
        }

        /// <summary>
        /// For text without "://": an absolute URI that has a host is keyed by its absolute form;
        /// anything else (such as "example.com/a/b") is keyed with the whole text from its start
        /// taken as host, path and query.
        /// </summary>
        private ulong ComputeKeyFallback(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
            {
                var absolute = uri.AbsoluteUri.AsSpan();
                var hostStart = GetHostStart(absolute);
                if (hostStart != -1)
                {
                    return ComputeKeyFast(absolute, hostStart);
                }
            }

            return ComputeKeyFast(url.AsSpan(), 0);
        }
    }
}
