using System.Buffers;
using System.Text;

namespace Dalrotix.Core.Crawler;

internal static class PathPatternMatcher
{
    private const int StackPathBytes = 1024;

    /// <summary>
    /// UTF-8 bytes of the pattern; a null pattern throws.
    /// </summary>
    public static byte[] Encode(string pattern)
    {
        return Encoding.UTF8.GetBytes(pattern);
    }

    /// <summary>
    /// Index of the first pattern that matches the path under the robots.txt rules (prefix match,
    /// '*' for any run of bytes, a trailing '$' anchors the end, case-sensitive), or -1.
    /// </summary>
    public static int FirstMatch(string path, byte[][] patterns)
    {
        var byteCount = Encoding.UTF8.GetByteCount(path);
        byte[]? rented = null;
        Span<byte> buffer = byteCount <= StackPathBytes
            ? stackalloc byte[StackPathBytes]
            : (rented = ArrayPool<byte>.Shared.Rent(byteCount));
        try
        {
            var pathBytes = buffer[..Encoding.UTF8.GetBytes(path, buffer)];
            for (var i = 0; i < patterns.Length; i++)
            {
                if (Dalrotix.Robotstxt.RobotsMatcher.Matches(pathBytes, patterns[i]))
                {
                    return i;
                }
            }

            return -1;
        }
        finally
        {
            if (rented is not null)
            {
                ArrayPool<byte>.Shared.Return(rented);
            }
        }
    }
}
