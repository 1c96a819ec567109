namespace Dalrotix.Common.Extensions;

public static partial class StringExtensions
{
    /// <summary>
    /// Cuts the text to at most maxLength characters (Google Sheets titles take 100); shorter text and null come back as they are.
    /// </summary>
    public static string Truncate(this string? value, int maxLength)
        => value is null || value.Length <= maxLength ? value! : value[..maxLength];
}

public static class StreamExtensions
{
    /// <summary>
    /// Counts the lines a StreamReader would read from the stream, from its current position to the end: each '\n' ends a
    /// line, and text after the last one is a line of its own. The stream is left at its end.
    /// </summary>
    public static int CountLines(this Stream stream)
    {
        var buffer = new byte[81920];
        var lines = 0;
        var last = -1;
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] == (byte)'\n')
                {
                    lines++;
                }
            }

            last = buffer[read - 1];
        }

        return last is not -1 and not '\n' ? lines + 1 : lines;
    }
}
