namespace Dalrotix.Core.WebsiteAuditor.HtmlData;

/// <summary>
/// Storage format for HTML content in the database.
/// </summary>
public enum HtmlStorageFormat
{
    /// <summary>
    /// Current: Brotli compressed UTF-16 (2 bytes per char before compression).
    /// </summary>
    BrotliUtf16,

    /// <summary>
    /// New: Brotli compressed UTF-8 (~40% smaller before compression).
    /// Uses pure managed BrotliEncoder.
    /// </summary>
    BrotliUtf8
}
