namespace Dalrotix.Common.Utilities;

/// <summary>
/// Finds where the text of a stream starts, past any UTF-8, UTF-16 or UTF-32 byte-order mark.
/// </summary>
public static class BomReader
{
    /// <summary>
    /// The length of the byte-order mark at the start of the stream (0 when there is none). The
    /// stream must be seekable; its position is left at the start.
    /// </summary>
    public static long GetCursor(Stream stream)
    {
        Span<byte> head = stackalloc byte[4];
        stream.Position = 0;
        var read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        stream.Position = 0;
        head = head[..read];

        if (head.StartsWith(new byte[] { 0xFF, 0xFE, 0x00, 0x00 }) || head.StartsWith(new byte[] { 0x00, 0x00, 0xFE, 0xFF }))
        {
            return 4;
        }

        if (head.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            return 3;
        }

        if (head.StartsWith(new byte[] { 0xFF, 0xFE }) || head.StartsWith(new byte[] { 0xFE, 0xFF }))
        {
            return 2;
        }

        return 0;
    }
}
