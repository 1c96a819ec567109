using System;
using System.Drawing;
using System.IO;

namespace Dalrotix.Core.Images;

/// <summary>
/// Turns data URIs that are embedded in crawled pages into image objects or files.
/// </summary>
internal static class Base64ImageConverter
{
    /// <summary>
    /// Expects the data URI form "data:image/png;base64,AAAA". Splitting on ';' gives
    /// "data:image/png" and "base64,AAAA", and splitting the second part on ',' leaves "AAAA".
    /// Input without a ';' or a ',' throws IndexOutOfRangeException, and a bad payload throws
    /// FormatException.
    /// </summary>
    public static Image ToImage(string base64)
    {
        var parts = base64.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        var base64data = parts[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[1];
        var restored = Convert.FromBase64String(base64data);

        // The image reads from this stream for its whole lifetime, so the stream is left open.
        var ms = new MemoryStream(restored);
        return Image.FromStream(ms);
    }
    
    /// <summary>
    /// The image is disposed once it has been written to filePath.
    /// </summary>
    public static void Save(string base64, string filePath)
    {
        using (var image = ToImage(base64))
        {
            image.Save(filePath);
        }
    }
}
