/*
 * Record pairing a file extension with its MIME type and a downloadable flag.
 */
namespace Dalrotix.Core.Http;

public class FileExtension
{
    public string Extension { get; set; }
    public string MimeType { get; set; }
    public bool Downloadable { get; set; }
}
