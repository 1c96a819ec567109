/*
 * Measures a JPEG image and estimates how much smaller re-encoding it at quality 85 would make it.
 * The byte-array overload wraps the data in a stream and passes it to the stream overload. That
 * overload decodes the image, records its size and the stream length, re-encodes a copy in memory
 * with the encoder picked by GetEncoderInfo, and reports the difference. Other MIME types, or any
 * exception, return a results object that keeps default values for every field not yet set.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace Dalrotix.Core.Images;

public class ImageAnalyzer
{
    public static ImageAnalyzerResults Analyze(byte[] imageData, string mimeType)
    {
        using var stream = new MemoryStream(imageData);

        return Analyze(stream, mimeType);
    }
    
    public static ImageAnalyzerResults Analyze(Stream imageStream, string mimeType)
    {
        var results = new ImageAnalyzerResults();

        try
        {
            // Matches any MIME type that contains "jpeg" in any case, such as "image/jpeg" or
            // "image/JPEG". Every other type skips analysis entirely.
            if (mimeType.IndexOf("jpeg", StringComparison.OrdinalIgnoreCase) > -1)
            {
                using (var image = Image.FromStream(imageStream))
                {
                    results.Width = image.Width;
                    results.Height = image.Height;

                    // The original size is the full length of the input stream, not a count of the
                    // bytes read while decoding.
                    results.FileSize = imageStream.Length;

                    using (var encoderParameter = new EncoderParameter(Encoder.Quality, 85L))
                    {
                        var encoderInfo = GetEncoderInfo(mimeType);
                        results.Format = encoderInfo.FormatDescription;

                        EncoderParameters parameters = new(1);
                        parameters.Param[0] = encoderParameter;

                        using (var bitmap = new Bitmap(image))
                        {
                            using (var compressedStream = new MemoryStream())
                            {
                                bitmap.Save(compressedStream, encoderInfo, parameters);
                                results.CompressedFileSize = compressedStream.Length;
                            }
                        }
                    }

                    // The saving stays zero unless re-encoding shrinks the data. For example,
                    // 200,000 bytes in and 150,000 out gives 50,000, while 150,000 in and 200,000
                    // out leaves 0.
                    if (results.CompressedFileSize < results.FileSize)
                        results.CompressedFileSizeSaving = results.FileSize - results.CompressedFileSize;
                }
            }
        }
        catch
        {
        }

        return results;
    }

    /// <summary>
    /// First looks for an encoder whose MIME type equals the argument exactly and case-sensitively,
    /// then falls back to the "image/jpeg" encoder, so "image/JPEG" resolves through the fallback.
    /// Returns null only when neither exists.
    /// </summary>
    private static ImageCodecInfo GetEncoderInfo(string mimeType)
    {
        var info = ImageCodecInfo.GetImageEncoders();

        for (var i = 0; i < info.Length; i++)
        {
            if (string.Equals(info[i].MimeType, mimeType, StringComparison.Ordinal))
            {
                return info[i];
            }
        }

        for (var i = 0; i < info.Length; i++)
        {
            if (string.Equals(info[i].MimeType, "image/jpeg", StringComparison.Ordinal))
            {
                return info[i];
            }
        }

        return null;
    }
}

public class ImageAnalyzerResults
{
    public string Format { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public long FileSize { get; set; }
    public long CompressedFileSize { get; set; }
    public long CompressedFileSizeSaving { get; set; }
}
