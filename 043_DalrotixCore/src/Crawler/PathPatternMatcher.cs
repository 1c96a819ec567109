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
}
