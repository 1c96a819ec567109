/*
 * Turns strings into Base64 text of compressed bytes and back, using gzip, Brotli or BZip2. Gzip
 * and plain Brotli compress the string's raw UTF-16 code units, two bytes per char. The Utf8
 * Brotli variant and BZip2 encode to UTF-8 first, so each decompressor must be paired with its
 * matching compressor. Brotli runs on ArrayPool buffers through BrotliEncoder and BrotliDecoder,
 * while gzip and BZip2 go through streams. Compression failures return null. Gzip and Brotli
 * decompression failures hand back the input unchanged, BZip2 decompression failures return null,
 * and the async variants just wrap synchronous results in completed tasks.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.BZip2;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.IO
{
    internal static class StringCompressor
    {
        /// <summary>
        /// Sets the Brotli window size as log2 of bytes, so 22 gives a 4 MiB window (2^22).
        /// </summary>
        private const int BrotliWindow = 22;

        /// <summary>
        /// Compresses the string's UTF-16 bytes, so "ab" feeds four bytes to gzip. FromGzip reads
        /// them back as UTF-16LE.
        /// </summary>
        public static string ToGzip(this string value, CompressionLevel level = CompressionLevel.Optimal)
        {
            return ToCompressedString(value.AsSpan(),
                (stream) => new GZipStream(stream, level, leaveOpen: true));
        }

        public static string ToBrotli(this string value, CompressionLevel level = CompressionLevel.Optimal)
        {
            return ToBrotli(value.AsMemory(), level);
        }

        public static string ToBrotli(this ReadOnlyMemory<char> value, CompressionLevel level = CompressionLevel.Optimal)
        {
            return CompressBrotli(value.Span, level);
        }

        /// <summary>
        /// ToBrotliUtf8 pairs with FromBrotliUtf8, and ToBrotli with FromBrotli. Decoding with the
        /// other one yields garbled text or the input unchanged.
        /// </summary>
        public static string ToBrotliUtf8(this ReadOnlyMemory<char> value, CompressionLevel level = CompressionLevel.Optimal)
        {
            return CompressBrotliUtf8(value.Span, level);
        }

        /// <summary>
        /// A failed compression yields null, which is replaced by the uncompressed input, so the
        /// result is not necessarily Base64.
        /// </summary>
        public static Task<string> ToGzipAsync(this string value, CompressionLevel level = CompressionLevel.Optimal)
        {
            return Task.FromResult(value.ToGzip(level) ?? value);
        }

        public static Task<string> ToBrotliAsync(this string value, CompressionLevel level = CompressionLevel.Optimal)
        {
            return Task.FromResult(value.ToBrotli(level) ?? value);
        }

        public static string FromGzip(this string value)
        {
            return FromCompressedString(value,
                (stream) => new GZipStream(stream, CompressionMode.Decompress));
        }

        public static string FromBrotli(this string value)
        {
            return DecompressBrotli(value, false);
        }

        public static string FromBrotliUtf8(this string value)
        {
            return DecompressBrotli(value, true);
        }

        public static Task<string> FromGzipAsync(this string value)
        {
            return Task.FromResult(value.FromGzip());
        }

        public static Task<string> FromBrotliAsync(this string value)
        {
            return Task.FromResult(value.FromBrotli());
        }

        /// <summary>
        /// Reinterprets the chars as bytes in place, with no copy and no text encoding.
        /// </summary>
        private static string CompressBrotli(ReadOnlySpan<char> value, CompressionLevel level)
        {
            var raw = MemoryMarshal.AsBytes(value);
            return CompressBytes(raw, level);
        }

        /// <summary>
        /// GetMaxByteCount gives the worst case; for 10 chars that is 33 bytes. The pool may hand
        /// back a larger array, so only the bytesWritten prefix is compressed.
        /// </summary>
        private static string CompressBrotliUtf8(ReadOnlySpan<char> value, CompressionLevel level)
        {
            byte[] tempBuffer = null;

            try
            {
                var maxByteCount = Encoding.UTF8.GetMaxByteCount(value.Length);
                tempBuffer = ArrayPool<byte>.Shared.Rent(maxByteCount);

                var bytesWritten = Encoding.UTF8.GetBytes(value, tempBuffer);
                var source = tempBuffer.AsSpan(0, bytesWritten);

                return CompressBytes(source, level);
            }
            catch
            {
                return null;
            }
            finally
            {
                if (tempBuffer is not null)
                    ArrayPool<byte>.Shared.Return(tempBuffer);
            }
        }

        /// <summary>
        /// The output buffer is sized by GetMaxCompressedLength, so a single final-block Compress
        /// call normally finishes. DestinationTooSmall with space left repeats the call, and any
        /// other status returns null.
        /// </summary>
        private static string CompressBytes(ReadOnlySpan<byte> source, CompressionLevel level)
        {
            byte[] rented = null;
            try
            {
                var maxLength = BrotliEncoder.GetMaxCompressedLength(source.Length);
                rented = ArrayPool<byte>.Shared.Rent(maxLength);

                using var encoder = new BrotliEncoder(BrotliQuality(level), BrotliWindow);
                var total = 0;

                while (true)
                {
                    var status = encoder.Compress(source, rented.AsSpan(total), out var consumed, out var written, isFinalBlock: true);
                    // Advancing past consumed input and written output lets a repeated call resume
                    // where the last one stopped.
                    source = source.Slice(consumed);
                    total += written;

                    if (status == OperationStatus.Done)
                        break;

                    if (status == OperationStatus.DestinationTooSmall && total != rented.Length)
                        continue;

                    return null;
                }

                // Only the written prefix is encoded, because the rest of the rented array holds
                // leftover pool data.
                return Convert.ToBase64String(rented.AsSpan(0, total));
            }
            catch
            {
                return null;
            }
            finally
            {
                if (rented is not null)
                    ArrayPool<byte>.Shared.Return(rented);
            }
        }

        private static string DecompressBrotli(string value, bool utf8)
        {
            // Returns null and "" unchanged.
            if (string.IsNullOrEmpty(value))
                return value;

            byte[] compressedBytes = null;
            byte[] decompressedBytes = null;

            try
            {
                // For n Base64 chars the decoded size is at most n/4*3; for example, 8 chars give
                // 6 bytes.
                compressedBytes = ArrayPool<byte>.Shared.Rent(Base64.GetMaxDecodedFromUtf8Length(value.Length));

                // Text that is not valid Base64 is returned as-is, so plain strings pass through.
                if (!Convert.TryFromBase64Chars(value.AsSpan(), compressedBytes, out var compressedLength))
                    return value;

                ReadOnlySpan<byte> source = compressedBytes.AsSpan(0, compressedLength);

                // The initial output size is eight times the compressed size, with a minimum of 64
                // KiB; 20,000 compressed bytes get 160,000.
                decompressedBytes = ArrayPool<byte>.Shared.Rent(Math.Max(compressedLength * 8, 64 * 1024));

                using var decoder = new BrotliDecoder();
                var total = 0;

                while (true)
                {
                    var status = decoder.Decompress(source, decompressedBytes.AsSpan(total), out var consumed, out var written);
                    source = source.Slice(consumed);
                    total += written;

                    if (status == OperationStatus.Done)
                        break;

                    if (status == OperationStatus.InvalidData)
                        return value;

                    // The decoder wants more input than was given while output space remains, so
                    // the loop stops and the bytes decoded so far are used.
                    if (status == OperationStatus.NeedMoreData && total < decompressedBytes.Length)
                        break;

                    // Otherwise the output is full: the buffer doubles from the pool array's
                    // actual length (65,536 becomes 131,072), the decoded prefix is copied over,
                    // and the old array goes back to the pool.
                    var bigger = ArrayPool<byte>.Shared.Rent(decompressedBytes.Length * 2);
                    decompressedBytes.AsSpan(0, total).CopyTo(bigger);
                    ArrayPool<byte>.Shared.Return(decompressedBytes);
                    decompressedBytes = bigger;
                }

                if (utf8)
                    return Encoding.UTF8.GetString(decompressedBytes.AsSpan(0, total));

                // UTF-16 text needs whole two-byte chars, so an odd byte count returns the input
                // instead.
                if (total % 2 != 0)
                    return value;

                return new string(MemoryMarshal.Cast<byte, char>(decompressedBytes.AsSpan(0, total)));
            }
            catch
            {
                return value;
            }
            finally
            {
                if (compressedBytes is not null)
                    ArrayPool<byte>.Shared.Return(compressedBytes);

                if (decompressedBytes is not null)
                    ArrayPool<byte>.Shared.Return(decompressedBytes);
            }
        }

        /// <summary>
        /// Maps compression levels onto Brotli quality 0–11. Optimal and any unlisted level become
        /// 4.
        /// </summary>
        private static int BrotliQuality(CompressionLevel level) => level switch 
        {
            CompressionLevel.NoCompression => 0,
            CompressionLevel.Fastest => 1,
            CompressionLevel.SmallestSize => 11,
            _ => 4
        };

        private static string ToCompressedString(ReadOnlySpan<char> value, Func<Stream, Stream> createCompressionStream)
        {
            try
            {
                using var memoryStream = new MemoryStream();
                // The compression stream is disposed when this block closes, before the buffer is
                // read, so gzip writes its final block and trailer. leaveOpen keeps memoryStream
                // readable afterwards.
                using (var compressionStream = createCompressionStream(memoryStream))
                {
                    compressionStream.Write(MemoryMarshal.AsBytes(value));
                }

                // GetBuffer returns the underlying array, which can be longer than the data; hence
                // the Length slice.
                var buffer = memoryStream.GetBuffer();
                return Convert.ToBase64String(buffer.AsSpan(0, (int)memoryStream.Length));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Any exception, from bad Base64 to corrupt data, returns the input unchanged.
        /// </summary>
        private static string FromCompressedString(string value, Func<Stream, Stream> createDecompressionStream)
        {
            try
            {
                using var memoryStream = new MemoryStream(Convert.FromBase64String(value));
                using var outputStream = new MemoryStream();

                using (var decompressionStream = createDecompressionStream(memoryStream))
                {
                    decompressionStream.CopyTo(outputStream);
                }

                var buffer = outputStream.GetBuffer();
                return Encoding.Unicode.GetString(buffer.AsSpan(0, (int)outputStream.Length));
            }
            catch
            {
                return value;
            }
        }

        /// <summary>
        /// Encodes as UTF-8 and compresses with block size 9 (900 KB blocks). Passing false leaves
        /// disposal to the using declarations. Null or empty input gives "", and failures give
        /// null.
        /// </summary>
        public static string ToBZip2(string unCompressedValue)
        {
            if (string.IsNullOrEmpty(unCompressedValue))
            {
                return string.Empty;
            }

            try
            {
                using var sourceStream = new MemoryStream(Encoding.UTF8.GetBytes(unCompressedValue));
                using var outStream = new MemoryStream();
                BZip2.Compress(sourceStream, outStream, false, 9);

                return Convert.ToBase64String(outStream.ToArray());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Failures return null, unlike gzip and Brotli decompression, which return the input.
        /// </summary>
        public static string FromBZip2(string compressedValue)
        {
            if (compressedValue.IsNullOrWhiteSpace())
            {
                return string.Empty;
            }

            try
            {
                using var sourceStream = new MemoryStream(Convert.FromBase64String(compressedValue));
                using var outStream = new MemoryStream();

                if (OperatingSystem.IsMacOS())
                {
                    BZip2.Decompress(sourceStream, outStream, true);
                }
                else
                {
                    BZip2.Decompress(sourceStream, outStream, true);
                }
                

                // UTF-8 decoding matches the encoding used by ToBZip2.
                return Encoding.UTF8.GetString(outStream.ToArray());
            }
            catch
            {
                return null;
            }
        }
    }
}
