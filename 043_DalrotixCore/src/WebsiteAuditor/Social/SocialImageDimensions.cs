/*
 * Reads pixel width and height from the header bytes of a PNG, GIF, WebP or JPEG body without
 * decoding any pixels. TryRead tries the fixed-offset formats first and falls back to walking JPEG
 * segments. If a signature matches but a dimension comes out as zero, TryRead returns false
 * without trying JPEG. Each reader checks that enough bytes remain before it reads them, so a
 * truncated body yields false.
 */
using System.Buffers.Binary;

namespace Dalrotix.Core.WebsiteAuditor.Social;

/// <summary>
/// Parses only the static dimensions embedded in bounded image bytes. The
/// parser never decodes image data and never allocates an image object.
/// </summary>
public static class SocialImageDimensions
{
    /// <summary>
    /// Reads dimensions from a complete JPEG, PNG, GIF or WebP body.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (TryReadPng(bytes, ref width, ref height)
            || TryReadGif(bytes, ref width, ref height)
            || TryReadWebP(bytes, ref width, ref height))
        {
            return width > 0 && height > 0;
        }
        return TryReadJpeg(bytes, ref width, ref height) && width > 0 && height > 0;
    }

    private static bool TryReadPng(ReadOnlySpan<byte> b, ref int width, ref int height)
    {
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        if (b.Length < 24
            || !b[..8].SequenceEqual(signature)
            || !b.Slice(12, 4).SequenceEqual("IHDR"u8))
        {
            return false;
        }
        // IHDR holds width and height as big-endian unsigned values. Math.Min clamps anything
        // above int.MaxValue so the cast cannot turn negative.
        width = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(b.Slice(16, 4)), int.MaxValue);
        height = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(b.Slice(20, 4)), int.MaxValue);
        return true;
    }

    private static bool TryReadGif(ReadOnlySpan<byte> b, ref int width, ref int height)
    {
        if (b.Length < 10 || !b[..4].SequenceEqual("GIF8"u8))
        {
            return false;
        }
        // The logical screen size is stored little-endian at offsets 6 and 8.
        width = BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(6, 2));
        height = BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(8, 2));
        return true;
    }

    private static bool TryReadWebP(ReadOnlySpan<byte> b, ref int width, ref int height)
    {
        if (b.Length < 30
            || !b[..4].SequenceEqual("RIFF"u8)
            || !b.Slice(8, 4).SequenceEqual("WEBP"u8))
        {
            return false;
        }

        var chunk = b.Slice(12, 4);
        if (chunk.SequenceEqual("VP8 "u8))
        {
            // Lossy VP8 frames carry a fixed start code followed by two little-endian 16-bit
            // fields. The low 14 bits of each field are the size, and the top two bits are masked
            // off.
            if (b[23] != 0x9D || b[24] != 0x01 || b[25] != 0x2A)
            {
                return false;
            }
            width = BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(26, 2)) & 0x3FFF;
            height = BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(28, 2)) & 0x3FFF;
            return true;
        }
        if (chunk.SequenceEqual("VP8L"u8))
        {
            if (b[20] != 0x2F)
            {
                return false;
            }
            // VP8L packs width minus one into bits 0–13 and height minus one into bits 14–27, so a
            // stored 1199 reads as 1200.
            var bits = BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(21, 4));
            width = (int)(bits & 0x3FFF) + 1;
            height = (int)((bits >>> 14) & 0x3FFF) + 1;
            return true;
        }
        if (chunk.SequenceEqual("VP8X"u8))
        {
            // VP8X stores canvas width and height minus one as 24-bit little-endian values, so
            // bytes AF 04 00 give 1199 + 1 = 1200.
            width = (b[24] | b[25] << 8 | b[26] << 16) + 1;
            height = (b[27] | b[28] << 8 | b[29] << 16) + 1;
            return true;
        }
        return false;
    }

    private static bool TryReadJpeg(ReadOnlySpan<byte> b, ref int width, ref int height)
    {
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8)
        {
            return false;
        }
        int index = 2;
        while (index + 1 < b.Length)
        {
            if (b[index] != 0xFF)
            {
                return false;
            }
            while (index < b.Length && b[index] == 0xFF)
            {
                index++;
            }
            if (index >= b.Length)
            {
                return false;
            }
            var marker = b[index++];
            // Restart markers and TEM have no length field, so the walk moves straight on to the
            // next marker.
            if (marker is >= 0xD0 and <= 0xD7 or 0x01)
            {
                continue;
            }
            // End of image or start of scan means no frame header came before the compressed data,
            // so no size can be found.
            if (marker is 0xD9 or 0xDA)
            {
                return false;
            }
            if (index + 2 > b.Length)
            {
                return false;
            }
            var length = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(index, 2));
            if (length < 2)
            {
                return false;
            }
            // Frame markers share the C0–CF range with C4, C8 and CC, which are not frames. After
            // the length field comes one precision byte, then the height and then the width.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
            {
                if (index + 7 > b.Length)
                {
                    return false;
                }
                height = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(index + 3, 2));
                width = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(index + 5, 2));
                return true;
            }
            // The length counts its own two bytes and index points at the length field, so the sum
            // lands on the next marker. This is why a length below 2 is rejected above.
            index += length;
        }
        return false;
    }
}
